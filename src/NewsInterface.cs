/*
 * When enabled, and only if BKManager reports no Wi-Fi connection, loads the XML feed at
 * BKResources.newsURL and rebuilds the news list from its post elements. newsItems tracks the
 * clones so each rebuild replaces them.
 */
using System.Xml;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class NewsInterface : MonoBehaviour
{
	public GameObject bkManager;
	public GameObject apiManager;
	public GameObject newsPanel;
	public GameObject newsList;
	XmlDocument news;
	List<GameObject> newsItems = new List<GameObject>();

	public void OnEnable() {
		if(!bkManager.GetComponent<BKManager>().IsWiFiConnected()) {
			news = new XmlDocument();
			news.XmlResolver = null;
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Ignore;
			using (XmlReader reader = XmlReader.Create(BKResources.newsURL, settings)) {
				news.Load(reader);
			}
			UpdateNews();
		}
	}

	void Update() {

	}

	private void UpdateNews() {
		GameObject buttons = newsList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
		// Removes the previous load's items so re-enabling does not duplicate posts.
		foreach(GameObject n in newsItems) {
			Destroy(n);
		}
		newsItems.Clear();
		foreach(XmlNode node in news.SelectNodes("//news/post")) {
			if(node != null) {
				GameObject n = Instantiate(GameObject.Find("NewsPrefab"));
				n.transform.SetParent(buttons.transform, false);
				// First text gets the date attribute, or empty when absent; the second gets the
				// post text.
				n.GetComponentsInChildren<TMP_Text>()[0].text = node.Attributes["date"] != null ? node.Attributes["date"].Value : string.Empty;
				n.GetComponentsInChildren<TMP_Text>()[1].text = node.InnerText;
				// A missing or unparsable height keeps the clone's size; width is fixed at 1075.
				if (node.Attributes["height"] != null && int.TryParse(node.Attributes["height"].Value, out int height)) {
					RectTransform rect = n.GetComponent<RectTransform>();
					rect.sizeDelta = new Vector2(1075, height);
				}
				newsItems.Add(n);
			}
		}
		// A value of 1 scrolls back to the top.
		newsList.GetComponent<ScrollRect>().verticalNormalizedPosition = 1f;
	}
}
