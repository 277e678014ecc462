using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

/// <summary>
/// IComInterface transport over TCP. Received bytes collect in buffer until Read or ReadString
/// drains them, so separate arrivals are joined together.
/// </summary>
public class TCPInterface : MonoBehaviour, IComInterface
{
    List<string> deviceNames = new List<string>();
    List<byte> buffer = new List<byte>();

    private bool _connected = false;

    private bool _writing = false;

    private Action OnDataCallback;

    private Action OnWriteCallback;

    // TCP client to connect to server
    TcpClient client;

    // Buffer for reading data
    byte[] receiveBuffer = new byte[255];

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

    }

    public TCPInterface GetInstance()
    {
        return this;
    }

    void Reset()
    {
        _connected = false;
    }

    /// <summary>
    /// A null argument removes every subscriber. Any other value is added, so registering the same
    /// method twice makes it run twice per arrival.
    /// </summary>
    public void SetOnDataCallback(Action method)
    {
        if(method == null)
        {
            OnDataCallback = null;
        }
        else
        {
            OnDataCallback += method;
        }
    }

    public void SetOnWriteCallback(Action method)
    {
        if(method == null)
        {
            OnWriteCallback = null;
        }
        else
        {
            OnWriteCallback += method;
        }
    }

    public void ScanDevices()
    {
    }

    public bool IsActiveScan()
    {
        return false;
    }

    public List<string> GetDeviceNames()
    {
        return deviceNames;
    }

    /// <summary>
    /// The name is ignored: the connection always goes to the kit's access-point address and port
    /// in BKResources. The result arrives later in ConnectCallback.
    /// </summary>
    public void ConnectDevice(string name)
    {
        IPAddress ipAddress = IPAddress.Parse(BKResources.WiFiAddress);

        Debug.Log("Connecting to TCP server...");

        client = new TcpClient();
        client.BeginConnect(ipAddress, BKResources.WiFiPort, new AsyncCallback(ConnectCallback), client);
    }

    /// <summary>
    /// Runs on an async I/O thread, not Unity's main thread.
    /// </summary>
    private void ConnectCallback(IAsyncResult asyncResult)
    {
        try
        {
            client.EndConnect(asyncResult);
        }
        catch (Exception ex)
        {
            Debug.Log("TCP Connect error: " + ex.ToString());
            client.Close();
            return;
        }
        if (!client.Connected)
            return;


        Debug.Log("Connected.");

        // Start waiting for data again
        client.GetStream().BeginRead(receiveBuffer, 0, 255, new AsyncCallback(ReceiveCallback), null);
        // Set only after the first read is started, so IsDeviceConnected turning true means
        // incoming data will be caught.
        _connected = true;
    }

    private void ReceiveCallback(IAsyncResult asyncResult)
    {
        if (client.Connected)
        {
            try
            {
                //process the packets when they come
                int bytesRead = client.GetStream().EndRead(asyncResult);
                // No bytes: the kit closed the link.
                if (bytesRead == 0) { _connected = false; return; }
                if (bytesRead > 0)
                {
                    // Copy out only the bytes read, because receiveBuffer is reused by the next
                    // BeginRead.
                    byte[] bytes = new byte[bytesRead];
                    Array.Copy(receiveBuffer, bytes, bytesRead);

                    OnDataReceived(bytes);
                }

                // Start waiting again for data, off this callback's stack: a read that completes at once
                // would otherwise nest one callback in another.
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        client.GetStream().BeginRead(receiveBuffer, 0, 255, new AsyncCallback(ReceiveCallback), null);
                    }
                    catch (Exception ex)
                    {
                        Debug.Log("TCP Receive error: " + ex.ToString());
                        _connected = false;
                    }
                });
            }
            catch (Exception ex)
            {
                Debug.Log("TCP Receive error: " + ex.ToString());
                _connected = false;
            }
        }
    }

    public void Disconnect()
    {
        if (client != null)
            client.Close();
        _connected = false;
    }

    public bool IsDeviceConnected()
    {
        return _connected;
    }

    public bool Available()
    {
        lock (buffer) return buffer.Count != 0;
    }

    public bool IsWriteRequest()
    {
        return _writing;
    }

    // Read bytes and clear buffer
    public byte[] Read()
    {
        byte[] rx;
        lock (buffer) { rx = buffer.ToArray(); buffer.Clear(); }
        return rx;
    }

    // Read string and clear buffer
    public string ReadString()
    {
        string rx;
        lock (buffer) { rx = Encoding.UTF8.GetString(buffer.ToArray()); buffer.Clear(); }
        return rx;
    }

    /// <summary>
    /// Runs on the receive thread, so the data callback also runs there, not on Unity's main
    /// thread. The buffer is locked while it is filled or drained.
    /// </summary>
    public void OnDataReceived(byte[] bytes)
    {
        lock (buffer) buffer.AddRange(bytes);
        OnDataCallback?.Invoke();
    }

    // Send bytes
    public void SendData(byte[] data, int length)
    {
        // A synchronous write that needs a completed connection. length must not exceed
        // data.Length.
        client.GetStream().Write(data, 0, length);
    }

    // Send bytes
    public void SendData(byte[] data)
    {
        client.GetStream().Write(data);
    }

    // Send string
    public void SendString(string value)
    {
        byte[] data = Encoding.UTF8.GetBytes(value);
        client.GetStream().Write(data);
    }

    // Send byte
    public void SendByte(byte value)
    {
        byte[] data = new byte[1] { value };
        client.GetStream().Write(data);
    }
}
