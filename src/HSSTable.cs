/*
 * Builds a high score table for the games listed in a manifest XML document loaded over the
 * network. The constructor loads the manifest and sets the id bound and the game count.
 * ParseRecord decodes a byte page for one game and keeps that game's highest non-default score in
 * highScores. GetScoresXml turns the stored scores into a games document, or returns fixed test
 * data. Without a loaded manifest the id bound stays 0, so every record is ignored and the built
 * document is empty.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Xml;

public class HSSTable
{
   public int gameCount;
   public XmlDocument manifest;
   /// <summary>
   /// This is set only when the manifest loads, and the constructor reads the id bound and the
   /// count only in that case.
   /// </summary>
   public bool isManifestValid;
   private XmlDocument xmlScores = new XmlDocument();
   /// <summary>
   /// Holds the best score for each zero-based game id. Values only rise in ParseRecord until
   /// ResetScores sets them back to zero.
   /// </summary>
   private int[] highScores = new int[128];
   /// <summary>
   /// This is one past the leading number of the last manifest game id. It bounds the accepted ids
   /// and the loops, and it stays 0 when there is no manifest.
   /// </summary>
   private int maxRomID;

   // Test xml data
   private string testXmlScores = 
    @"
    <xml version = ""1.0"">
       <games>
       <game id = ""0""  title=""Nibbler (v9)"" upload=""0"" initials="""">130450</game>
       <game id = ""1""  title=""Amidar"" upload=""0"" initials="""">85640</game>	
       <game id = ""3""  title=""Scramble"" upload=""0"" initials="""">36120</game> 
       <game id = ""4""  title=""Turtles"" upload=""0"" initials="""">19540</game>
       <game id = ""6""  title=""Fantasy US"" upload=""0"" initials="""">71230</game> 
       <game id = ""7""  title=""Hangly-Man"" upload=""0"" initials="""">128420</game>
       <game id = ""14"" title=""Eyes"" upload=""0"" initials="""">535760</game>
       <game id = ""15"" title=""MR TNT"" upload=""0"" initials="""">1980540</game>
       <game id = ""19"" title=""Pac-Man"" upload=""0"" initials="""">234000</game>
       <game id = ""20"" title=""Pac-Man Plus"" upload=""0"" initials="""">92320</game>
       </games>
    </xml>";

    public HSSTable()
   {   
      // Try loading from network
      manifest = new XmlDocument();
      // The manifest is fetched only when the network is reachable. Any load failure is logged and
      // leaves isManifestValid false.
      try{    
        if(Application.internetReachability != NetworkReachability.NotReachable) {
            manifest.Load(BKResources.manifestURL);
            isManifestValid = true;
        }
        }catch(System.Exception e)
      {
         Debug.Log("Error loading manifest xml: " + e.ToString());
      }

      // If manifest is loaded, process important data
      if(isManifestValid)
        {  
         // Load last index
         string stringID = manifest.DocumentElement.SelectSingleNode("//manifest/game[last()]").Attributes["id"].Value;
         // A last id counts its leading number, so "70-2" and "70" both give 71.
         if(stringID.Contains("-"))
             maxRomID = int.Parse(stringID.Split('-')[0]) + 1;
         else
             maxRomID = int.Parse(stringID) + 1;
         
         // Only games whose app attribute is 1 are counted, so gameCount can be smaller than
         // maxRomID.
         gameCount = manifest.SelectNodes("//manifest/game[@app='1']").Count;

         Debug.Log("Game count: " + gameCount.ToString());
         Debug.Log("Last ID: " + maxRomID.ToString());
         
         // Setup empty high score xml doc
         xmlScores = new XmlDocument();
         xmlScores.LoadXml(@"<games></games>");
    }

   }

   /// <summary>
   /// Used for testing purposes, use fixed data or dynamic highscore table
   /// </summary>
   public XmlDocument GetScoresXml(bool test)
   {
      // Reloads the current xmlScores in place with the fixed test data instead of building it
      // from highScores.
      if(test)
      {
         xmlScores.LoadXml(testXmlScores);
      }
      else
      {  
         // Setup empty high score xml doc
         xmlScores = new XmlDocument();
         xmlScores.LoadXml(@"<games></games>");

         // Load current scores
         for(int i = 0; i < maxRomID; i++)
         {
            // Only ids with a stored score above zero get an element, and they are added in
            // ascending id order.
            if(highScores[i] > 0)
            {
               int id = i;
               XmlElement e = xmlScores.CreateElement("game");

               // Correct for ID mixing in DB
               if(i == 8)
                  id = 9;
               if(i == 9)
                  id = 8;

               // Set values
               e.SetAttribute("id", id.ToString());
               // The title comes from the manifest entry of the id being written, after the swap
               // above.
               e.SetAttribute("title", GetGameByID(id).Attributes["title"].Value);
            
               XmlAttribute upload = xmlScores.CreateAttribute("upload");
               upload.Value = "0";
               e.Attributes.Append(upload);
            
               XmlAttribute initials = xmlScores.CreateAttribute("initials");
               initials.Value = string.Empty;
               e.Attributes.Append(initials);

               e.InnerText = highScores[i].ToString();
            
               // Appended under the root games element created above.
               xmlScores.SelectSingleNode("//games").AppendChild(e);
         
            }
         }
      }

      return xmlScores;
   }

   /// <summary>
   /// Used for testing purposes
   /// </summary>
   public XmlDocument GetTestScoresXml()
   {
      // Overwrites the current xmlScores in place, the same as GetScoresXml(true).
      xmlScores.LoadXml(testXmlScores);
      return xmlScores;

   }

   /// <summary>
   /// Matches the id attribute as text. SelectSingleNode returns null when no game has that id.
   /// </summary>
   public XmlNode GetGameByID(string id)
   {
      return manifest.DocumentElement.SelectSingleNode("//manifest/game[@id=\"" + id + "\"]");
   }

   public XmlNode GetGameByID(int id)
   {
      return manifest.DocumentElement.SelectSingleNode("//manifest/game[@id=\"" + id.ToString() + "\"]");
   }

   public XmlNodeList GetGamesByDirName(string name)
   {
      // Returns games with the given dir that are also active. The @active=1 test compares the
      // attribute as a number.
      return manifest.DocumentElement.SelectNodes("//manifest/game[@dir=\"" + name + "\"][@active=1]");
   }

   /// <summary>
   /// Only ids below maxRomID are cleared.
   /// </summary>
   public void ResetScores()
   {
      for(int i = 0; i < maxRomID; i++)
         highScores[i] = 0;
   }

   public void ParseRecord(byte[] page)
   {
      // The first byte holds the game id plus one, so a byte of 1 means id 0. Ids outside 0 to
      // maxRomID-1 are ignored.
      int id = page[0] - 1;
      Debug.Log("[" + System.BitConverter.ToString(page) + "]");
      if(id < 0 || id >= maxRomID) return;

      XmlNode game = GetGameByID(id);

      // One score is read from the page for each comma-separated default in the game's scores
      // text.
      int valuecount = game.SelectSingleNode("scores").InnerText.Split(',').Length;
      int pos = 1;
      int bcdto;
      bool bIsDefault;
      string gamename;

      // Ids 61 and 63 start reading at fixed offsets instead of at 1.
      if(id == 61)
      {
         pos = 5;
      }

      if(id == 63)
      {
         pos = 9;
      }

      int[] parameters = new int[8];
      // A parse attribute supplies up to eight integers: the offsets of three bytes, an optional
      // fourth offset (0 means none), a length, a multiplier, a stride, and an optional start
      // offset. A bad entry is logged and leaves the later values at 0.
      if(game.SelectSingleNode("scores").Attributes["parse"] != null && game.SelectSingleNode("scores").Attributes["parse"].Value != string.Empty)
      {  
         string[] subValues = game.SelectSingleNode("scores").Attributes["parse"].Value.Split(',');
         try{
         for(int j = 0; j < subValues.Length; j++)
            parameters[j] = int.Parse(subValues[j]);

         // An eighth value overrides the start offset, including the fixed ones set above.
         if(subValues.Length == 8)
            pos = parameters[7];
         }catch(System.Exception e){ Debug.Log("ROMID " + id.ToString() + " : " + e.ToString()); }
      }  
      
      for(int i = 0; i < valuecount; i++)
      {
         if(id == 29)
         {
            // The five bytes after pos are digits, least significant first, scaled by 10. The
            // first score is followed by a step of 20 bytes and later ones by 6.
            bcdto = (int)page[pos + 1] * 10 + (int)page[pos + 2] * 100 + (int)page[pos + 3] * 1000 + (int)page[pos + 4] * 10000 + (int)page[pos + 5] * 100000;
            if(i == 0) pos += 20;
            else pos += 6;
            
         }
         else if(id == 25 || id == 46)
         {
            // Two bytes form a little-endian number times 10, so bytes 16 and 1 give 160 + 2560 =
            // 2720.
            bcdto = (int)page[pos] * 10 + (int)page[pos + 1] * 2560;
            pos += 6;
         }
         // 41
         else if(id == 41)
         {
            // Five digit bytes, most significant first, times 10, with scores 34 bytes apart.
            bcdto = (int)page[pos] * 100000 + (int)page[pos + 1] * 10000 + (int)page[pos + 2] * 1000 + (int)page[pos + 3] * 100 + (int)page[pos + 4] * 10;
            pos += 34;
         }
         // 49, 52
         else if(id == 49 || id == 52)
         {
            // Digits run from pos+5 down to pos+1, times 10. A top byte of 36 counts as zero.
            bcdto =   (page[pos + 5] != 36 ? (int)page[pos + 5] * 100000 : 0) + (int)page[pos + 4] * 10000 + (int)page[pos + 3] * 1000 + (int)page[pos + 2] * 100 + (int)page[pos + 1] * 10;
            pos += 6;
         }
         // 60
         else if(id == 60)
         {
            // Six digit bytes, most significant first, times 10, with scores 16 bytes apart.
            bcdto = ((int)page[pos] * 1000000) + ((int)page[pos + 1] * 100000) + ((int)page[pos + 2] * 10000) + ((int)page[pos + 3] * 1000) + ((int)page[pos + 4] * 100) + ((int)page[pos + 5] * 10);
            pos += 16;
         }
         // 61 and 63
         else if(id == 61 || id == 63)
         {
            // Eight character bytes, where 32 counts as zero and any other byte has 48 subtracted.
            // For example, bytes 32,32,49,50,51,52,53,48 give 123450.
            int d0 = (page[pos    ] != 32 ? page[pos    ] - 48 : 0);
            int d1 = (page[pos + 1] != 32 ? page[pos + 1] - 48 : 0);
            int d2 = (page[pos + 2] != 32 ? page[pos + 2] - 48 : 0);
            int d3 = (page[pos + 3] != 32 ? page[pos + 3] - 48 : 0);
            int d4 = (page[pos + 4] != 32 ? page[pos + 4] - 48 : 0);
            int d5 = (page[pos + 5] != 32 ? page[pos + 5] - 48 : 0);
            int d6 = (page[pos + 6] != 32 ? page[pos + 6] - 48 : 0);
            int d7 = (page[pos + 7] != 32 ? page[pos + 7] - 48 : 0);
            bcdto = d0 * 10000000 + d1 * 1000000 + d2 * 100000 + d3 * 10000 + d4 * 1000 + d5 * 100 + d6 * 10 + d7;
            pos += 32;
         }
         // 102
         else if(id == 102)
         {
            // Six digit bytes, most significant first, with no extra factor.
            bcdto = ((int)page[pos] * 100000) + ((int)page[pos + 1] * 10000) + ((int)page[pos + 2] * 1000) + ((int)page[pos + 3] * 100) + ((int)page[pos + 4] * 10) + ((int)page[pos + 5]);
            pos += 6;
         }
         else
         {
            // The generic path is driven by the parse parameters. With no parse attribute every
            // parameter is 0, so the result is 0 and pos does not move.
            bcdto = ParseBCD(page[pos + parameters[0]],page[pos + parameters[1]],page[pos + parameters[2]], parameters[3] == 0 ? 0 : page[pos + parameters[3]], parameters[4],parameters[5]);
            pos += parameters[6];
         }

         // bIsDefault is set when the value equals a manifest default, so an untouched default
         // table never becomes a high score.
         bIsDefault = false;
         // Each default is parsed again for every score. An entry that cannot be parsed is logged
         // and skipped.
         for(int j = 0; j < valuecount; j++)
         {
            try{
            if(bcdto == int.Parse(game.SelectSingleNode("scores").InnerText.Split(',')[j]))
               bIsDefault = true;
            }catch(System.Exception e){ Debug.Log(e.ToString()); }
         }

         // Keeps the largest value across all scores in the page and across earlier calls, so a
         // zero never replaces a stored score.
         if(!bIsDefault && bcdto > highScores[id])
            highScores[id] = bcdto;
      }

      gamename = game.Attributes["title"].Value;
      
      Debug.Log(gamename + " [" + id.ToString() + "] = " + highScores[id].ToString());
   }

   /// <summary>
   /// Each byte is printed as hex and read back as decimal, so 0x45 becomes 45, and a byte with a
   /// hex letter throws and gives 0. For example, length 4, base 10 with bytes 0x01,0x23,0x45,0x60
   /// gives 10000000 + 2300000 + 45000 + 600 = 12345600. Length 3 uses three bytes and any other
   /// length uses two.
   /// </summary>
   private int ParseBCD(int b1, int b2, int b3, int b4, int length, int nbase)
   {
      try{ 
      var i1 = int.Parse(string.Format("{0,10:X}", b1));
      var i2 = int.Parse(string.Format("{0,10:X}", b2));
      var i3 = int.Parse(string.Format("{0,10:X}", b3));
      var i4 = int.Parse(string.Format("{0,10:X}", b4));

      if(length == 4)
         return i1 * nbase * 1000000 + i2 * nbase * 10000 + i3 * nbase * 100 + i4 * nbase;
      else if(length == 3)
         return i1 * nbase * 10000 + i2 * nbase * 100 + i3 * nbase;
      else
        return i1 * nbase * 100 + i2 * nbase;
      }catch(System.Exception e){ Debug.Log(e.ToString()); }
      return 0;
   }
}
