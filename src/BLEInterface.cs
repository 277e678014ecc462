using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// IComInterface transport over Bluetooth LE. Received bytes collect in buffer until Read or
/// ReadString drains them, so separate arrivals are joined together.
/// </summary>
public class BLEInterface : MonoBehaviour, IComInterface
{
    List<string> deviceNames = new List<string>();
    List<byte> buffer = new List<byte>();

    private bool _connected = false;

    private bool isActiveScan;

    private Action OnDataCallback;

    // Connected peripheral
    BluetoothLE device;

    public BLEInterface GetInstance()
    {
        return this;
    }

    void Reset()
    {
        _connected = false;
    }

    // A null argument removes every subscriber. Any other value is added.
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

    // Starts a scan of a few seconds. IsActiveScan reports true until it ends, and names that
    // look like the kit are kept.
    public void ScanDevices()
    {
        Reset();

        deviceNames.Clear();
        isActiveScan = true;

        BluetoothLE.Scan(name =>
        {
            if ((name.Contains("BK-") || name.Contains("BK2-")) && !deviceNames.Contains(name))
            {
                deviceNames.Add(name);
            }
        }, () => isActiveScan = false);
    }

    public bool IsActiveScan()
    {
        return isActiveScan;
    }

    public List<string> GetDeviceNames()
    {
        return deviceNames;
    }

    // Connect to a scanned peripheral by name. The result arrives later on the link's thread.
    public void ConnectDevice(string name)
    {
        // Check if device name exists
        if (deviceNames.IndexOf(name) != -1)
        {
            Debug.Log("Connecting to Bluetooth LE device...");
            device = BluetoothLE.Connect(name, connected => _connected = connected, OnDataReceived);
        }
        else
        {
            Debug.Log("Device [" + name + "] name not found");
        }
    }

    public void Disconnect()
    {
        if (device != null)
            device.Disconnect();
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

    // Runs on the link's thread, so the data callback also runs there, not on Unity's main thread.
    public void OnDataReceived(byte[] bytes)
    {
        lock (buffer) buffer.AddRange(bytes);
        OnDataCallback?.Invoke();
    }

    // Send bytes
    public void SendData(byte[] data, int length)
    {
        device.Write(data, length);
    }

    // Send bytes
    public void SendData(byte[] data)
    {
        device.Write(data, data.Length);
    }

    // Send string
    public void SendString(string value)
    {
        byte[] data = Encoding.UTF8.GetBytes(value);
        device.Write(data, data.Length);
    }

    // Send byte
    public void SendByte(byte value)
    {
        byte[] data = new byte[1] { value };
        device.Write(data, 1);
    }
}
