/*
 * Moves files over the communication link with XMODEM, driven by the peer's responses. SendData is
 * called with each response from the receiver. It answers with the next one, two or four 128-byte
 * packets from the file opened by SetFilePath, or with EOT after the last block. ReceiveData
 * collects incoming bytes and hands each complete packet to Xmodem.Receive; good bank-0 pages are
 * copied into the static sector array, which GetPage reads in 256-byte pages. Transfer progress is
 * kept in Xmodem's static fields, so SetHelper, SetFilePath and blocks must be set before a send
 * starts.
 */
using System;
using System.IO;
using UnityEngine;

public class BKStreamManager : MonoBehaviour
{
    public IComInterface helper;

    /// <summary>
    /// Shared by all instances: 65536 bytes, or 256 pages of 256 bytes.
    /// </summary>
    public static byte[] sector = new byte[65536];

    public bool isReceiveRequest;
    public bool isSendRequest;
    public bool isSendError;
    public int blocks;
    public int packetSize = -1;
    
    /// <summary>
    /// 532 bytes covers the 512 bytes of a four-packet send.
    /// </summary>
    private byte[] buffer = new byte[532];
    private FileStream fs;
    private int pageIdx;
    private int rxCnt;
    /// <summary>
    /// Compared with Xmodem.SOH2 and SOH4 to send two or four packets per response; any other value
    /// sends one.
    /// </summary>
    public byte mode = 1;

    public void Start()
    { }

    public void Update()
    { }

    public void SetHelper(IComInterface com)
    {
        helper = com;
    }
    public void SetFilePath(string path)
    {
        // On open failure fs stays null, and SendData flags a send error instead of sending.
        fs?.Dispose();
        fs = null;

        try
        {
            fs = File.OpenRead(path);
        }
        catch (Exception e)
        {
            Debug.Log(e.ToString());
        }
    }

    public void SendData(byte[] response)
    {
        //Handle initial handshake ('C'), ACK (0x06) and NAK (0x15)
        if (!(Xmodem.packet_number == 0 && response[0] == 'C' || response[0] == Xmodem.ACK || response[0] == Xmodem.NAK))
        {
            return;
        }

        int packets = 1;
        if (mode == Xmodem.SOH2)
        {
            packets = 2;
        }
        else if (mode == Xmodem.SOH4)
        {
            packets = 4;
        }

        //Receiver starts with 'C'
        if (response[0] == 'C')
        {
            Debug.Log("RECEIVED C");
            // A 'C' with no open file records a send error and sends nothing.
            isSendError = fs == null;
            if (fs == null) return;
        }
        else if (response[0] == Xmodem.NAK)
        {
            Debug.Log("RECEIVED NAK");
            //Resend current packet
        }
        else if (response[0] == Xmodem.ACK)
        {
            //Done?
            if (fs == null)
            {
                return;
            }

            //Advance packet and check for EOF.
            Xmodem.packet_number += packets;

            //Send phase done, send Xmodem EOT command
            if (Xmodem.packet_number == blocks)
            {
                SendEOT();
                return;
            }
        }

        //Fill Array with next X bytes (ACK or C packet requested)
        if (response[0] != Xmodem.NAK)
        {
            int cnt = 0;
            // Reads until 128 * packets bytes are in or Read returns 0 at end of file. A short
            // final read leaves old bytes in the buffer after cnt.
            for (int length = 1; fs != null && cnt < (128 * packets) && length != 0; cnt += length)
            {
                length = fs.Read(buffer, cnt, 128 * packets - cnt);
            }
            if (cnt != 128 * packets)
            {
                Debug.Log("Read OVERRUN [" + Xmodem.packet_number + "] " + cnt + " bytes");
            }
        }

        //Send packet
        Xmodem.Send(helper, buffer, mode, packets);
        
    }

    public void ReceiveData(byte[] msg)
    {
        //Save packet to buffer
        if (msg != null)
        {
            // Clamped to the space left in the buffer; any bytes beyond it are dropped.
            int count = Math.Min(msg.Length, buffer.Length - rxCnt);
            if (count < msg.Length)
            {
                Debug.Log("Receive OVERRUN " + (rxCnt + msg.Length) + " bytes");
            }
            for (int i = 0; i < count; i++)
            {
                buffer[rxCnt + i] = msg[i];
            }
            rxCnt += count;
        }
        Xmodem.state = Xmodem.RECV;

        //Dispatch packet (128b) or EOT (0x04)
        if (rxCnt >= Xmodem.SIZE || (rxCnt == 1 && buffer[0] == Xmodem.EOT))
        {
            rxCnt = 0;
            Xmodem.Receive(helper, buffer);

            //Handle EOF
            if (Xmodem.state == Xmodem.DONE)
            {
                // Reset so that the next transfer fills sector from page 0.
                pageIdx = 0;
                return;
            }

            //Handle bank0 (sysrom) - copy a newly filled page to sector
            if (Xmodem.bank == 0 && Xmodem.packet == Xmodem.GOOD)
            {
                // Each good page goes into the next 256-byte slot, so the third page lands at
                // offset 512. pageIdx advances even when the page is rejected.
                int index = pageIdx++ * 256;
                if (index + Xmodem.page.Length > sector.Length)
                {
                    Debug.Log("Sector OVERRUN [" + (pageIdx - 1) + "]");
                    return;
                }
                for (int i = 0; i < Xmodem.page.Length; i++)
                {
                    sector[index + i] = Xmodem.page[i];
                }
            }
        }
    }

    public void GetPage(int idx, byte[] page)
    {
        // No range check: idx must be between 0 and 255, and page must hold at least 256 bytes.
        int index = idx * 256;
        for (int i = 0; i < 256; i++)
        {
            page[i] = sector[index + i];
        }
    }

    private void SendEOT()
    {
        Xmodem.cmdXmodem[0] = Xmodem.EOT;
        helper.SendData(Xmodem.cmdXmodem);
        Xmodem.state = Xmodem.DONE;
        // With fs null, any later ACK returns early and sends nothing.
        fs.Dispose();
        fs = null;
    }
}
