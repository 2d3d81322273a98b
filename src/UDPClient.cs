/*
 * Adds each frame's deltaTime to fileRecordTime while recordstate is 1, and calls EndPcapRecord
 * once recordDataMaxTimes seconds have been counted.
 */
using UnityEngine;

public class UDPClient : MonoBehaviour
{
    public static UDPClient Instance;

    public class LidarMsg
    {
        public string LidarIP = "10.42.0.92";
    }

    public LidarMsg lidarAMsg = new LidarMsg();

    //录制状态：1 录制中，0 停止
    public int recordstate;
    //最长录制时间（秒）
    public int recordDataMaxTimes;
    //已录制时间（秒）
    public float fileRecordTime;

    private void Awake()
    {
        Instance = this;
    }

    void Update()
    {
        if (recordstate == 1)
        {
            fileRecordTime += Time.deltaTime;
            // With a maximum of 1 and frames of a little over 0.1 s, about the tenth frame ends
            // the recording.
            if (fileRecordTime >= recordDataMaxTimes)
            {
                RecordPcap.Instance.EndPcapRecord();
            }
        }
    }
}
