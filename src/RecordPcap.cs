/*
 * Records UDP traffic from a lidar into a pcap file with SharpPcap, and has helpers that run bash
 * and sudo commands for tcpdump on Linux. StartPcapRecord runs InitDevice, which checks the Npcap
 * driver, reads the routing table and picks the first adapter whose address shares the lidar IP's
 * first three octets. Recording starts only if such an adapter is found. The capture thread's
 * handler puts packets into a blocking queue, and a long-running task drains that queue into the
 * file writer. EndPcapRecord stops the capture, lets the task finish the queue and closes both
 * devices.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SharpPcap;
using SharpPcap.LibPcap;
using UnityEngine;
using UnityEngine.UI;
using PacketDotNet;
using System.IO;
using PacketDotNet.Utils;
using UnityEngine.SocialPlatforms;
using Michsky.UI.Shift;
using TMPro;
using System.Runtime.Remoting.Contexts;
using UnityEngine.Windows;
using System;
using File = System.IO.File;
using Debug = UnityEngine.Debug;
using System.Linq;
using AOT;
using System.Text;
using System.Collections;
using System.Collections.Generic;

public partial class RecordPcap : MonoBehaviour
{
    public static RecordPcap Instance;
    private int deviceIndex;
    private LibPcapLiveDeviceList devices;
    /// <summary>
    /// Null means no capture is open. InitDevice sets it and EndPcapRecord clears it.
    /// </summary>
    private LibPcapLiveDevice selectedDevice;
    /// <summary>
    /// The one bash process shared by CreateProcess and the Linux/macOS recording path. Each of
    /// them kills and releases any earlier process before starting a new one.
    /// </summary>
    public Process p;
    public string interfaceName;
    /// <summary>
    /// Hands packets from the capture callback to PacketProcessor. A new one is made for each
    /// recording, because a collection marked complete can't take more items.
    /// </summary>
    BlockingCollection<RawCapture> packetQueue = new BlockingCollection<RawCapture>();
    Task packetProcessor;

    //写入*.pcap格式的文件
    [HideInInspector]
    public CaptureFileWriterDevice captureFileWriter;
    /// <summary>
    /// Overwritten with the lidar IP at every InitDevice call, and used in the tcpdump filter.
    /// </summary>
    [HideInInspector]
    public string sourceAddress = "10.42.0.92";//lidar IP
    /// <summary>
    /// Set by UI_CheckPcapEnv. CheckPcapEnv only checks for Npcap, so the value tells whether the
    /// Npcap driver exists, and ConfirmEnterPassword installs tcpdump when it is false.
    /// </summary>
    bool hasTcpdump;

    /// <summary>
    /// Field order and size must match the native routing row exactly, since rows are read straight
    /// from unmanaged memory by byte offset.
    /// </summary>
    public struct MIB_IPFORWARDROW
    {
        public uint dwForwardDest;
        public uint dwForwardMask;
        public uint dwForwardPolicy;
        public uint dwForwardNextHop;
        public uint dwForwardIfIndex;
        public uint dwForwardType;
        public uint dwForwardProto;
        public uint dwForwardAge;
        public uint dwForwardNextHopAS;
        public uint dwForwardMetric1;
        public uint dwForwardMetric2;
        public uint dwForwardMetric3;
        public uint dwForwardMetric4;
        public uint dwForwardMetric5;
    }

    /// <summary>
    /// Only dwNumEntries is read through this struct. The one-element array lets it marshal, and
    /// the real rows are read by offset in GetRoutList.
    /// </summary>
    public struct MIB_IPFORWARDTABLE
    {
        public uint dwNumEntries;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
        public MIB_IPFORWARDROW[] table;
    }

    /// <summary>
    /// Called twice: first with a null buffer so pdwSize receives the needed size, then with a
    /// buffer of that size. A return of 0 means success.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

    private bool needReadRecordFileLength;//是否需要读长度

    /// <summary>
    /// Filled by GetRoutList with the lowest metric first, and logged by InitDevice.
    /// </summary>
    private List<MyRoutMsg> myRoutMsgsList=new List<MyRoutMsg>();

    /// <summary>
    /// Compares by metric only, so List.Sort puts routes in ascending metric order and leaves ties
    /// in no set order.
    /// </summary>
    private struct MyRoutMsg:IComparable<MyRoutMsg>
    {
        public string dest;
        public string mask;
        public string nextHop;
        public uint metric;

        public int CompareTo(MyRoutMsg other)
        {
            return this.metric.CompareTo(other.metric);
        }
    }

    /// <summary>
    /// Rebuilds myRoutMsgsList from the system routing table. If the second native call fails, the
    /// list keeps its previous contents because Clear runs only on success.
    /// </summary>
    private void GetRoutList()
    {
        int bufferSize = 0;
        GetIpForwardTable(IntPtr.Zero, ref bufferSize, true);
        IntPtr pIpForwardTable = Marshal.AllocHGlobal(bufferSize);
        try
        {
            int result = GetIpForwardTable(pIpForwardTable, ref bufferSize, true);
            if (result == 0)
            {
                MIB_IPFORWARDTABLE tipTable = (MIB_IPFORWARDTABLE)Marshal.PtrToStructure(pIpForwardTable, typeof(MIB_IPFORWARDTABLE));
                Debug.Log(string.Format("Num Entries: {0}", tipTable.dwNumEntries));

                myRoutMsgsList.Clear();
                for (int i = 0; i < tipTable.dwNumEntries; i++)
                {
                    // Rows start right after the 4-byte count. Row i sits at base + 4 + i × 56,
                    // since a row is 14 uints, so row 2 begins at base + 116.
                    MIB_IPFORWARDROW ent = (MIB_IPFORWARDROW)Marshal.PtrToStructure(new IntPtr(pIpForwardTable.ToInt64() + Marshal.SizeOf(tipTable.dwNumEntries) + i * Marshal.SizeOf(typeof(MIB_IPFORWARDROW))), typeof(MIB_IPFORWARDROW));

                    //提取目的地址
                    IPAddress dest = new IPAddress(BitConverter.GetBytes(ent.dwForwardDest));
                    string destStr = dest.ToString();

                    //提取子网掩码
                    IPAddress mask = new IPAddress(BitConverter.GetBytes(ent.dwForwardMask));
                    string maskStr = mask.ToString();

                    //提取网关地址
                    IPAddress gateWay = new IPAddress(BitConverter.GetBytes(ent.dwForwardNextHop));
                    string gateWayStr = gateWay.ToString();

                    //静态和动态（其他）路由 跃点数
                    uint metric = ent.dwForwardMetric1;

                    MyRoutMsg tempMyRoutMsg= new MyRoutMsg();
                    tempMyRoutMsg.dest = destStr;
                    tempMyRoutMsg.mask = maskStr;
                    tempMyRoutMsg.nextHop = gateWayStr;
                    tempMyRoutMsg.metric = metric;
                    myRoutMsgsList.Add(tempMyRoutMsg);
                }
                myRoutMsgsList.Sort();
            }
        }
        finally
        {
            // Runs even when marshalling throws, so the native buffer is always released.
            Marshal.FreeHGlobal(pIpForwardTable);
        }
    }

    private void Awake()
    {
        Instance = this;
    }

    //开始
    void Start()
    {
    }

    //初始化网卡设备
    private void InitDevice()
    {
        // Without the driver the app quits 5 seconds later. The method returns before
        // selectedDevice is reset, so the device stays as it was.
        if (!CheckPcapEnv()) { Invoke("QuitApplication", 5f); return; }

        var version = Pcap.SharpPcapVersion;
        Debug.Log(string.Format("SharpPcap {0},{1}", version, "CreatingCaptureFile"));

        if (devices == null)
        {
            devices = LibPcapLiveDeviceList.Instance;
            if (devices.Count < 1)
            {
                Debug.Log("没有网卡设备");
            }
        }

        //上位机连接LIDAR,选择第一个IP网段与雷达匹配的网卡设备
        sourceAddress = UDPClient.Instance.lidarAMsg.LidarIP;
        string lidarAddressPart = sourceAddress.Substring(0, sourceAddress.LastIndexOf('.'));

        GetRoutList();
        for (int j = 0; j < myRoutMsgsList.Count; j++)
        {
            Debug.Log(string.Format("Destination: {0} Mask:{1} NextHop:{2} Metric:{3}",
              myRoutMsgsList[j].dest, myRoutMsgsList[j].mask, myRoutMsgsList[j].nextHop, myRoutMsgsList[j].metric));
        }

        for (int j = 0; j < myRoutMsgsList.Count; j++)
        {
            if (myRoutMsgsList[j].dest.Substring(0, myRoutMsgsList[j].dest.LastIndexOf('.')) == lidarAddressPart)
            {
                break;
            }
        }

        // Reset first so a failed search leaves null, which StartPcapRecord treats as having no
        // adapter.
        selectedDevice = null;
        for (int i = 0; i < devices.Count; i++)
        {
            foreach (var address in devices[i].Addresses)
            {
                var tempAddress = address.Addr.ToString();
                // Addresses without a dot are skipped before the prefix test. The first matching
                // adapter in list order wins, and the return ends both loops.
                if (tempAddress.Contains(".") && tempAddress.Substring(0, tempAddress.LastIndexOf(".")) == lidarAddressPart)
                {
                    selectedDevice = devices[i];
                    return;
                }
            }
        }
    }


    #region 录制Pcap包

    /// <summary>
    /// On a machine without Npcap, this also shows the notice and starts the installer, through
    /// InstallNPcap.
    /// </summary>
    public void UI_CheckPcapEnv()
    {
        hasTcpdump=CheckPcapEnv();

        Debug.Log("Current Env can " + (hasTcpdump?"":"not ") + "record pcap file!");
    }

    /// <summary>
    /// 确认输入密码
    /// </summary>
    /// <param name="modalWindowManager"></param>
    public void ConfirmEnterPassword(ModalWindowManager modalWindowManager)
    {
        // Only a password that sudo accepts closes the dialog. A wrong one clears the input field
        // for another try.
        if (CheckPasswordIsWright())
        {
            Debug.Log("Right Password");
            modalWindowManager.ModalWindowOut();
            // The root password is never kept on disk; a copy stored by an earlier run is removed.
            PlayerPrefs.DeleteKey("rootpwd");
            if (!hasTcpdump)
            {//安装tcpdump
                var debPath = Path.Combine(Application.streamingAssetsPath,
                    "tcpdump/tcpdump_4.9.3-0ubuntu0.18.04.3_amd64.deb");
                // The password and path are each single-quoted so spaces or quotes in them stay
                // one argument. sudo -S reads the password from the pipe.
                var installCommand = "echo " + ShellQuote(Global.Instance.UserPW) + " | sudo -S dpkg -i " + ShellQuote(debPath);

                Debug.Log("-----------00000000000-----------------");

                Debug.Log(CreateProcess(null, installCommand).Item2 + "-----------2222--------------");

                Global.Instance.Notifications("注意", "请安装TcpDump，并重新启动MetaView使用", "Attention", "Please Install TcpDump,And Restart MetaView to Use", "주의", "TcpDump를 설치하고 MetaView를 다시 시작하세요", "注意", "TcpDumpをインストールし、MetaViewを再起動してください", true);

                // QuitApplication runs 5 seconds later through Invoke, leaving the notice on
                // screen until then.
                Invoke("QuitApplication", 5f);
                return;
            }
        }
        else
        {
            Debug.Log("Wrong Password");
            Global.Instance.Notifications("注意", "密码不正确，请重试", "Attention", "Password Is Not Right,Please Try Again!", "주의", "비밀번호가 올바르지 않습니다. 다시 시도하세요", "注意", "パスワードが正しくありません。再試行してください", true);

            GlobalRef.Instance.PWInputField.text = null;
        }
    }


    /// <summary>
    /// 检查密码是否合法
    /// </summary>
    /// <returns></returns>
    public bool CheckPasswordIsWright()
    {
        // Pipes the password to sudo -S running echo 'Check'. The word reaches stdout only if sudo
        // accepts the password, so finding it is the result. Disposing the writer closes bash's
        // stdin, so bash reaches end of input and exits, and ReadToEnd can return.
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = "/bin/bash";//Linux下的shell
        startInfo.UseShellExecute = false;//关闭Shell工具,当为false才能进行重定向
        startInfo.RedirectStandardInput = true;//重定向输入
        startInfo.RedirectStandardOutput = true;//重定向输出

        Process process = new Process();
        process.StartInfo = startInfo;
        process.Start();
        using (StreamWriter sw = process.StandardInput)
        {
            if (sw.BaseStream.CanWrite)
            {
                sw.WriteLine("echo " + ShellQuote(Global.Instance.UserPW) + " | sudo -S echo 'Check'");
            }
        }
        var result = "";
        using (var streamReader = process.StandardOutput)
        {
            if (streamReader.BaseStream.CanRead)
            {
                result = streamReader.ReadToEnd();
            }
        }
        process.WaitForExit();
        process.Close();
        return result.Contains("Check");
    }

    /// <summary>
    /// 为bash命令加单引号转义
    /// </summary>
    static string ShellQuote(string value)
    {
        // Wraps the value in single quotes and turns each ' into '\'' (close quote, escaped quote,
        // reopen). For example, it's becomes 'it'\''s'. Null is treated as an empty string.
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// 检查是否有环境变量
    /// </summary>
    /// <returns></returns>
    public bool CheckPcapEnv()
    {
        // Only the Npcap check runs, so on any platform the result is whether npcap.sys exists in
        // the Windows drivers folder.
        return InstallNPcap();//暂时不要tcpdump
    }

    /// <summary>
    /// 安装NPcap
    /// </summary>
    bool InstallNPcap()
    {
        // When the driver is missing, this shows the notice and starts the bundled installer on a
        // worker thread. It returns false at once without waiting for the installer.
        if (!File.Exists("C:\\Windows\\System32\\drivers\\npcap.sys"))
        {
            Global.Instance.Notifications("注意", "请先安装NPcap,然后重启MetaView来使用", "Attention", "Please Install NPcap,And Restart MetaView to Use", "주의", "NPcap을 먼저 설치한 후 MetaView를 재시작하여 사용하세요", "注意", "まずNPcapをインストールし、MetaViewを再起動して使用してください", true);

            Task.Run(() =>
            {
                // The double quotes keep the installer path as one token for cmd /c even if it
                // contains spaces.
                var npcapExe = "\"" + Path.Combine(Application.streamingAssetsPath, "Npcap\\npcap-1.78.exe") + "\"";
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c" + npcapExe)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                Process.Start(psi).WaitForExit();
            });
            return false;
        }
        else return true;
    }

    /// <summary>
    /// Opens a terminal that runs dpkg with sudo and asks the user for the password there. The call
    /// blocks until that terminal process exits, and the script's last step kills the named
    /// application process.
    /// </summary>
    private void InstallTCPDump()
    {
        Process p = new Process();
        ProcessStartInfo psi = new ProcessStartInfo();
        Debug.Log("dont have tcpdump");
        var debPath = Path.Combine(Application.streamingAssetsPath,
            "tcpdump/tcpdump_4.9.3-0ubuntu0.18.04.3_amd64.deb");

        psi.FileName = "gnome-terminal";

        psi.Arguments = "-x bash -ic 'echo \"Please enter your sudo password to install tcpdump:\"  ;sudo -S dpkg -i " + debPath + "  && sleep 1 ; echo \"Environment configuration complete\" && read -p \"Press Enter to close the terminal and then restart MetaView...\" ; pkill MetaView.x86_64 '";

        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;

        p.StartInfo = psi;
        p.Start();
        p.WaitForExit();
    }

    private void GetNetWorkMsg()
    {
    }

    /// <summary>
    /// 开始录制Pcap
    /// </summary>
    public void StartPcapRecord(string pcapName, int maxTime)
    {
        // InitDevice leaves selectedDevice null without the driver or a lidar-subnet adapter, and
        // then nothing is recorded.
        InitDevice();
        if (selectedDevice == null) return;
        StartRecordPcapInWindows(pcapName);

        // The maximum time is passed on and the elapsed counter reset before recordstate becomes
        // 1. EndPcapRecord sets recordstate back to 0.
        UDPClient.Instance.recordDataMaxTimes = maxTime;
        UDPClient.Instance.fileRecordTime = 0;

        UDPClient.Instance.recordstate = 1;
    }

    /// <summary>
    /// Builds a sudo tcpdump command that writes UDP packets from the lidar's address to the file
    /// and passes it to the coroutine. Output lines are logged and stderr lines are dropped. When
    /// pcapName is empty, the file is output.pcap in the process's default working directory.
    /// </summary>
    private void StartRecordPcapInLinux_MacOS(string pcapName)
    {
        if (string.IsNullOrEmpty(interfaceName))
        {
            Debug.LogError("网卡名称为空");
            return;
        }

        if (p != null)
        {
            if (!p.HasExited)
            {
                p.Kill();
            }
            p.Close();
            p = null;
        }

        p = new Process();

        //设置要启动的进程
        p.StartInfo.FileName = "/bin/bash";
        p.StartInfo.UseShellExecute = false;
        p.StartInfo.RedirectStandardInput = true;//接受来自调用程序的输入信息
        p.StartInfo.RedirectStandardOutput = true;
        p.StartInfo.RedirectStandardError = true;
        p.StartInfo.CreateNoWindow = true;

        // 设置输出数据处理事件
        p.OutputDataReceived += new DataReceivedEventHandler(CmdOutputDataHandler);
        // 设置错误输出数据处理事件
        p.ErrorDataReceived += new DataReceivedEventHandler(CmdErrorDataHandler);

        string currentPcapName = "output.pcap";
        if (!string.IsNullOrEmpty(pcapName))
        {
            // Running bash in the target folder lets tcpdump take the bare file name.
            p.StartInfo.WorkingDirectory = Path.GetDirectoryName(pcapName);
            currentPcapName = Path.GetFileName(pcapName);
        }

        string args = "echo " + ShellQuote(Global.Instance.UserPW) + " | sudo -S tcpdump -i " + ShellQuote(interfaceName) + " -w " + ShellQuote(currentPcapName) + " " + ShellQuote("udp and src host " + sourceAddress) + " -v";

        StartCoroutine(InvokeTerminal_Linux_MacOS(args));
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="pcapName"></param>
    private void StartRecordPcapInWindows(string pcapName)
    {
        // A fresh queue is needed because EndPcapRecord marked the previous one complete.
        packetQueue = new BlockingCollection<RawCapture>();

        Debug.Log("开启设备：" + selectedDevice.Name + " " + selectedDevice.Description + ",记录到pcap文件" + pcapName + "！");
        // Promiscuous mode also captures traffic not addressed to this host, and NoCaptureLocal
        // skips packets this host sends. The 10 ms timeout limits how long a read waits before
        // delivering packets.
        int readTimeoutMilliseconds = 10;
        //Register our handler function to the 'packet arrival' event
        selectedDevice.OnPacketArrival += new PacketArrivalEventHandler(device_OnPacketArrival);

        //Open the device for capturing
        selectedDevice.Open(DeviceModes.Promiscuous | DeviceModes.DataTransferUdp | DeviceModes.NoCaptureLocal, readTimeoutMilliseconds);

        captureFileWriter = new CaptureFileWriterDevice(pcapName, FileMode.OpenOrCreate);
        //Open the 'CaptureFileWriterDevice'
        captureFileWriter.Open(selectedDevice);

        //start capture packets
        selectedDevice.StartCapture();

        // Start the PacketProcessor task
        packetProcessor = Task.Factory.StartNew(() => PacketProcessor(),
                              TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// 停止录制Pcap，Kill进程
    /// </summary>
    public void EndPcapRecord()
    {
        // With no open device, the method quits the application instead of stopping a capture.
        UDPClient.Instance.recordstate = 0;
        if (selectedDevice == null)
        {

            Application.Quit();
            return;
        }
        if (selectedDevice != null)
        {
            // Unhooked before CompleteAdding, because a packet added to a completed queue would
            // throw.
            selectedDevice.OnPacketArrival -= device_OnPacketArrival;
            selectedDevice.StopCapture();
            // The processor writes what is still queued, then ends, before the file is closed.
            packetQueue.CompleteAdding();
            packetProcessor.Wait();
            selectedDevice.Close();
            captureFileWriter.Close();
            captureFileWriter.StopCapture();
            captureFileWriter.Dispose();
            captureFileWriter = null;
            selectedDevice = null;
        }
    }

    /// <summary>
    /// Runs on SharpPcap's capture thread and only queues the packet, so all file writes happen on
    /// the processor task.
    /// </summary>
    void device_OnPacketArrival(object sender, PacketCapture e)
    {
        packetQueue.Add(e.GetPacket());
    }

    /// <summary>
    /// Blocks while the queue is empty and ends once it is marked complete and drained. While
    /// recording, it is the only writer to captureFileWriter.
    /// </summary>
    void PacketProcessor()
    {
        foreach (var packet in packetQueue.GetConsumingEnumerable())
        {
            captureFileWriter.Write(packet);
        }
    }
    #endregion

    #region 录制Pcap包
    /// <summary>
    /// Runs command in a fresh bash through its stdin, waits for bash to exit and returns (stdout,
    /// stderr). Closing stdin first lets bash exit after the one command. p is null again on
    /// return.
    /// </summary>
    Tuple<string, string> CreateProcess(string args = null, string command = null)
    {
        if (p != null)
        {
            if (!p.HasExited)
            {
                p.Kill();
            }
            p.Close();
            p = null;
        }

        p = new Process();
        p.StartInfo.FileName = "/bin/bash";
        p.StartInfo.Arguments = args;
        p.StartInfo.UseShellExecute = false;    //是否使用操作系统shell启动
        p.StartInfo.RedirectStandardInput = true;//接受来自调用程序的输入信息
        p.StartInfo.RedirectStandardOutput = true;//由调用程序获取输出信息
        p.StartInfo.RedirectStandardError = true;//重定向标准错误输出
        p.StartInfo.CreateNoWindow = true;//不显示窗口
        p.Start();
        p.StandardInput.WriteLine(command);
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        string error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        p.Close();
        p = null;
        return Tuple.Create(output, error);
    }

    /// <summary>
    /// Logs each non-empty line as it arrives, once BeginOutputReadLine has started the
    /// asynchronous reads.
    /// </summary>
    void CmdOutputDataHandler(object sendingProcess, DataReceivedEventArgs outLine)
    {
        if (!string.IsNullOrEmpty(outLine.Data))
        {
            Debug.Log(outLine.Data);
        }
    }

    void CmdErrorDataHandler(object sendingProcess, DataReceivedEventArgs outLine)
    {
    }

    /// <summary>
    /// Starts p, feeds it the command and then yields once per frame until the process exits or p
    /// is cleared. This keeps the main thread free while tcpdump runs.
    /// </summary>
    IEnumerator InvokeTerminal_Linux_MacOS(string command)
    {
        // 使用Process类来启动一个新进程
        p.Start();

        // 写入一些命令到新进程
        p.StandardInput.WriteLine(command);
        // Closing stdin makes bash exit as soon as the piped command ends.
        p.StandardInput.Close();

        // 开始异步读取标准输出和标准错误输出
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        // 异步读取输出流和错误流，直到进程退出
        while (p != null && !p.HasExited)
        {
            yield return null;
        }
    }


    #endregion

    /// <summary>
    /// Called by name through Invoke after the 5-second delay.
    /// </summary>
    void QuitApplication()
    {
        Application.Quit();
    }

    /// <summary>
    /// Closes an active recording so the file is written out on exit. With no device, EndPcapRecord
    /// calls Application.Quit instead.
    /// </summary>
    private void OnApplicationQuit()
    {
        EndPcapRecord();
    }

    WaitForSeconds wfs = new WaitForSeconds(0.2f);
}
