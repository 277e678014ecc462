// Stands in for the UnitySerialPort asset: a real serial port through System.IO.Ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using UnityEngine;

public class UnitySerialPort
{
    public static UnitySerialPort Instance { get; } = new UnitySerialPort();

    public List<string> ComPorts = new List<string>();
    public string ComPort;
    public event Action<byte[]> DataReceived;

    SerialPort port;

    public bool isOpen { get { return port != null && port.IsOpen; } }

    // The system's serial ports plus every /dev/tty* entry (links such as /dev/ttyBK2-1 included).
    public void GetComPorts()
    {
        ComPorts.Clear();
        ComPorts.AddRange(SerialPort.GetPortNames());
        if (Directory.Exists("/dev"))
            foreach (string name in Directory.GetFiles("/dev", "tty*"))
                if (!ComPorts.Contains(name)) ComPorts.Add(name);
    }

    public void Open()
    {
        Close();
        try
        {
            port = new SerialPort(ComPort, 115200);
            port.DataReceived += OnPortData;
            port.Open();
        }
        catch (Exception e)
        {
            Debug.Log("Serial port " + ComPort + ": " + e.Message);
            port = null;
        }
    }

    public void Close()
    {
        if (port == null) return;
        port.DataReceived -= OnPortData;
        try { port.Close(); } catch (Exception e) { Debug.Log("Serial port " + ComPort + ": " + e.Message); }
        port = null;
    }

    public void Write(byte[] data, int length)
    {
        if (!isOpen) { Debug.Log("Serial port " + ComPort + " is not open"); return; }
        try { port.Write(data, 0, length); }
        catch (Exception e) { Debug.Log("Serial port " + ComPort + ": " + e.Message); }
    }

    // Runs on the port's event thread with the bytes that arrived.
    void OnPortData(object sender, SerialDataReceivedEventArgs e)
    {
        byte[] bytes;
        try
        {
            SerialPort sp = (SerialPort)sender;
            bytes = new byte[sp.BytesToRead];
            if (bytes.Length == 0) return;
            Array.Resize(ref bytes, sp.Read(bytes, 0, bytes.Length));
        }
        catch (Exception) { return; } // closed meanwhile
        try { DataReceived?.Invoke(bytes); }
        catch (Exception ex) { Debug.LogError(ex.ToString()); }
    }
}
