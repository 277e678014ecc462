using UnityEngine;
using System.Collections.Generic;
using System;
using System.Text;

/// <summary>
/// Serial port implementation of IComInterface. Incoming bytes build up in buffer until Read or
/// ReadString drains all of them.
/// </summary>
public class SerialInterface : MonoBehaviour, IComInterface
{    
    private bool _connected = false;
    private bool _writing = false;
    private float _timeout = 0;

    private List<string> deviceNames = new List<string>();
    private List<byte> buffer = new List<byte>();
    private bool isActiveScan;

    private System.Action OnDataCallback;
    private System.Action OnWriteCallback;

    //Unity serial port handler
    private UnitySerialPort comPort;

    void Start()
    {
    }

    // Be careful to let the Interface manage the instance of this class
    public SerialInterface GetInstance()
    {
        return this;
    }

    // Clear all connected devices
	private void Reset()
	{
        _connected = false;
		_timeout = 0f;
	}

	// Add a method to OnDataCallback function
	public void SetOnDataCallback(System.Action method)
	{
		// Passing null clears every handler; any other method is added to the ones already
		// registered.
		if (method == null)
			OnDataCallback = null;
		else
			OnDataCallback += method;
	}

	// Add a method to OnWriteCallback function
	public void SetOnWriteCallback(System.Action method)
	{
		if (method == null)
			OnWriteCallback = null;
		else
			OnWriteCallback += method;
	}

    // Scan avaliable serial devices and add them to the list
    public void ScanDevices()
    {
        Reset();

        deviceNames.Clear();
        isActiveScan = true;

        if (comPort == null)
        {
            comPort = UnitySerialPort.Instance;
            comPort.DataReceived += OnDataReceived;
        }
        
        comPort.GetComPorts();

        foreach (string name in comPort.ComPorts)
        {
            // Keeps names that look like the console's USB serial or Windows COM ports and drops
            // the rest.
            if (name.Contains("usbserial") || name.Contains("BK-") || name.Contains("BK2-") || name.Contains("COM"))
            {
                deviceNames.Add(name);
            }
        }

        isActiveScan = false;
    }

    // Interface return
    public bool IsActiveScan()
    {
        return isActiveScan;
    }

    // Interface return
    public List<string> GetDeviceNames()
    {
        return deviceNames;
    }

    // Connect to a COM port
    public void ConnectDevice(string name)
    {
        // Check if device name exists
        if (deviceNames.IndexOf(name) != -1)
        {
            comPort.ComPort = name;
            comPort.Open();
            _connected = comPort.isOpen;
        }
        else
        {
            Debug.Log("Device [" + name + "] name not found");
        }
    }

    // Disconnect from the serial port
    public void Disconnect()
    {
            comPort.Close();
            _connected = false;
    }

    // Interface return
    public bool IsDeviceConnected()
    {
        return _connected;
    }

    // Check if the buffer has date available to read
    public bool Available()
    {
        lock (buffer) return buffer.Count != 0;
    }

    // Is device in the middle of a byes buffer write?
    public bool IsWriteRequest()
    {
        return _writing;
    }

    // Interface return
    public byte[] Read()
    {
        byte[] available;
        lock (buffer) { available = buffer.ToArray(); buffer.Clear(); }

        return available;
    }

    // Interface return
    public string ReadString()
    {
        byte[] utf8bytes;
        lock (buffer) { utf8bytes = buffer.ToArray(); buffer.Clear(); }
        // A multibyte UTF-8 character cut off at the end of the buffer decodes as a replacement
        // character, because the buffer is cleared afterwards.
        string utf8string = Encoding.UTF8.GetString(utf8bytes);

        return utf8string;
    }

    // Incoming serial data handler
    public void OnDataReceived(byte[] bytes)
    {
        lock (buffer) buffer.AddRange(bytes);

        if (OnDataCallback != null)
            OnDataCallback();
    }

    // Sends a buffer of bytes with a specific length over serial to the arduino
    public void SendData(byte[] data, int length)
    {
        // Only this overload sets _writing, and no shown code ever clears it.
        _writing = true;

        // For Unity SerialIO:
        comPort.Write(data, length);
    }

    // Sends an array of bytes to the serial device
    public void SendData(byte[] data)
    {
        // For Unity SerialIO:
        comPort.Write(data, data.Length);
    }

    // Sends an string to the serial port
    public void SendString(string value)
    {
        // For Unity SerialIO:
        byte[] stringBytes = Encoding.UTF8.GetBytes(value);
        comPort.Write(stringBytes, stringBytes.Length);
    }

    // Sends an single byte to the serial port
    public void SendByte(byte value)
    {
        byte[] bytes= { value };

        // For Unity SerialIO:
        comPort.Write(bytes, 1);
    }
}
