/*
 * Exercises RecordPcap inside a new temporary working folder with a rebuilt scene for each test.
 * The tests write an empty driver file and a sudo script, then check driver detection, password
 * handling, a loopback capture read back through SharpPcap, and ending with nothing recording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Michsky.UI.Shift;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using UnityEngine;
using Xunit;

public class RecordPcapTests : IDisposable
{
    readonly string home = Environment.CurrentDirectory;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own random folder through
    /// the constructor and Dispose.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public RecordPcapTests()
    {
        Directory.CreateDirectory(folder);
        // The working directory is process-wide; relative files such as the driver file and sudo
        // land in this folder.
        Environment.CurrentDirectory = folder;
        Program.BuildScene();
    }

    public void Dispose()
    {
        // The old directory is restored first, because the folder being deleted is the current
        // one.
        Environment.CurrentDirectory = home;
        Directory.Delete(folder, true);
    }

    // On Linux the driver's Windows path is a file of that literal name in the working folder.
    static void InstallDriverStandIn()
    {
        File.WriteAllText("C:\\Windows\\System32\\drivers\\npcap.sys", "");
    }

    [Fact]
    public void CheckPcapEnvFindsTheDriverOrGivesNotice()
    {
        var log = new StringWriter();
        var stdout = Console.Out;
        // The stub's Debug.Log writes to Console.Out, so capturing it shows the install notice.
        Console.SetOut(log);
        try
        {
            Assert.False(RecordPcap.Instance.CheckPcapEnv());
        }
        finally
        {
            Console.SetOut(stdout);
        }
        Assert.Contains("Please Install NPcap", log.ToString());

        InstallDriverStandIn();
        Assert.True(RecordPcap.Instance.CheckPcapEnv());
    }

    static ModalWindowManager EnterPassword(string password)
    {
        var sudo = Path.Combine(Environment.CurrentDirectory, "sudo");
        // The script reads one line from standard input, exits with 1 unless that line is exactly
        // "it's right", then drops its first argument and runs the rest.
        File.WriteAllText(sudo, "#!/bin/sh\nread -r pw\n[ \"$pw\" = \"it's right\" ] || exit 1\nshift\nexec \"$@\"\n");
        System.Diagnostics.Process.Start("chmod", "+x " + sudo).WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the folder first on PATH makes this script the sudo that is found; the finally
        // block restores PATH even if the call throws.
        Environment.SetEnvironmentVariable("PATH", Environment.CurrentDirectory + ":" + path);
        try
        {
            GlobalRef.Instance.PWInputField.text = password;
            var modal = Program.scene.GetComponent<ModalWindowManager>();
            RecordPcap.Instance.ConfirmEnterPassword(modal);
            return modal;
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void RightPasswordWithAQuoteReachesSudoAndIsNotStored()
    {
        // The apostrophe checks that the password reaches the script's standard input unaltered.
        var modal = EnterPassword("it's right");

        Assert.False(modal.isOn);
        // An empty string is what the stub PlayerPrefs returns for a key that was never stored.
        Assert.Equal("", PlayerPrefs.GetString("rootpwd"));
    }

    [Fact]
    public void WrongPasswordKeepsTheModalOpenAndClearsTheField()
    {
        var modal = EnterPassword("its right");

        Assert.True(modal.isOn);
        // The field ends up null, not empty.
        Assert.Null(GlobalRef.Instance.PWInputField.text);
    }

    [Fact]
    public void RecordCapturesTheLidarsDatagramsUntilMaxTime()
    {
        InstallDriverStandIn();
        UDPClient.Instance.lidarAMsg.LidarIP = "127.0.0.1";
        var file = Path.Combine(folder, "record.pcap");
        var sent = new[] { "first", "second", "third" };

        // Port 0 lets the system choose a free port for the listener.
        using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        using (var sender = new UdpClient())
        {
            // A maximum of 1 second; the datagrams are sent after capture has begun.
            RecordPcap.Instance.StartPcapRecord(file, 1);
            foreach (var text in sent)
                sender.Send(Encoding.ASCII.GetBytes(text), text.Length, (IPEndPoint)listener.Client.LocalEndPoint);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The 10-second limit keeps a recording that never stops from hanging the test.
            Program.RunFrames(() => UDPClient.Instance.recordstate == 1 && clock.Elapsed.TotalSeconds < 10);
        }
        Assert.Equal(0, UDPClient.Instance.recordstate);

        var received = new List<string>();
        var reader = new CaptureFileReaderDevice(file);
        reader.Open();
        while (reader.GetNextPacket(out PacketCapture e) == GetPacketStatus.PacketRead)
        {
            var raw = e.GetPacket();
            var packet = Packet.ParsePacket(raw.LinkLayerType, raw.Data);
            var udp = packet.Extract<UdpPacket>();
            if (udp != null && packet.Extract<IPv4Packet>().SourceAddress.Equals(IPAddress.Loopback))
                received.Add(Encoding.ASCII.GetString(udp.PayloadData));
        }
        reader.Close();
        // Intersect keeps the distinct received payloads that are also in sent, in received order,
        // so this requires all three in the order they were sent and tolerates extra packets.
        Assert.Equal(sent, received.Intersect(sent));
    }

    [Fact]
    public void RecordWithNoAdapterOnTheLidarsSubnetDoesNotStart()
    {
        InstallDriverStandIn();
        // The address is in a range reserved for documentation, so no adapter here is on its
        // subnet.
        UDPClient.Instance.lidarAMsg.LidarIP = "198.51.100.7";

        RecordPcap.Instance.StartPcapRecord(Path.Combine(folder, "record.pcap"), 1);

        Assert.Equal(0, UDPClient.Instance.recordstate);
    }

    [Fact]
    public void EndWithNothingRecordingQuits()
    {
        bool quit = false;
        Action onQuit = () => quit = true;
        Application.quitting += onQuit;
        // Recording is marked as running without any capture behind it.
        UDPClient.Instance.recordstate = 1;

        RecordPcap.Instance.EndPcapRecord();

        // The handler is removed before asserting, so a failure leaves nothing attached to the
        // static event. Main is not run here, so no other handler exits the process.
        Application.quitting -= onQuit;
        Assert.Equal(0, UDPClient.Instance.recordstate);
        Assert.True(quit);
    }
}
