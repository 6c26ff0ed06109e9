/*
 * Plain data records for ATA SMART attributes, SCSI error counters, monitored disks, health
 * settings and alert history, plus a polling timer. DiskHealthDataTimer asks its DiskHealthManager
 * for disk health data every half second, starting at once, and stops itself after a bounded
 * number of ticks. Start resets the tick count, so each call begins a fresh window.
 */
using System;
using System.Threading;
using Diskeeper.Core;

namespace IxtaNex
{
    public class AtaDiskRawData
    {
        public string DiskGuid;
        public uint Id;
        public string AttributeName;
        public uint Value;
        public uint WorstValue;
        public uint ThresholdValue;
        public string TEC;

        public AtaDiskRawData()
        {
        }
    }

    public class ScsiDiskRawData
    {
        public string DiskGuid;
        public uint Temperature;
        public UInt64 ErrorsCorrectedRead;
        public UInt64 ErrorsCorrectedWrite;
        public UInt64 ErrorsCorrectedVerify;
        public UInt64 ErrorsUncorrectedRead;
        public UInt64 ErrorsUncorrectedWrite;
        public UInt64 ErrorsUncorrectedVerify;

        public ScsiDiskRawData()
        {
        }
    }

    public class MonitorDisk
    {
        public string DiskGuid;
        public MonitorStatus MonitorDiskHealth;
        public SSDFlag SsdFlag;

        public MonitorDisk()
        {
        }
    }
    
    /// <summary>
    /// Health-monitoring options: per-check flags for SCSI and ATA disks, alert destinations and
    /// mail settings.
    /// </summary>
    public class DiskHealthConfigData
    {
        public uint PollingType;
        public bool scsi_SSAssessment;
        public bool scsi_Temperature;
        public bool scsi_readErrorCounter;
        public bool scsi_WriteErrorCounter; 
        public bool scsi_VerifyErrorCounter;

        //SMTP:
        public bool eventLogAlert; 
        public bool fileSystemAlert; 
        public bool checkDiskAlert; 
        public string smptServer; 
        public string userName; 
        public string Password; 
        public string Sender; 
        public string CriticalOnly; 
        public string CriticalAndWarning; 
        public string CriticalAndWarningAndInformational; 
        public string EncrPassword;

        //ATA:
        public bool ata_SSAssessment;
        public bool ata_RawReadErrorRate;           //SMART ID-1
        public bool ata_SpinUpTime;                 //SMART ID-3
        public bool ata_ReallocateSectorCount;      // SMART ID-5
        public bool ata_SeekErrorRate;              // SMART ID-7
        public bool ata_SeekTimePerformance;        // SMART ID-8
        public bool ata_SpinRetryCount;             // SMART ID-10
        public bool ata_HDDTemperature;             // SMART ID-194
        public bool ata_ReallocationEventCount;     // SMART ID-196
        public bool ata_CurrentPendingSectorCount;  // SMART ID-197
        public bool ata_OffLineUncorrectableSectorCount;    // SMART ID-198
        public bool ata_ReadErrorRetryRate;         // SMART ID-200
    }

    public class HealthAlertHistory
    {
        public DateTime AlertDate;
        public AlertLevel AlertLevel;
        public string Description;
    }

    /// <summary>
    /// Issues repeated requests through a System.Threading.Timer, whose callback runs on a
    /// thread-pool thread rather than the caller's.
    /// </summary>
    public class DiskHealthDataTimer
    {
        private const int TIMER_PERIOD = 500;   // half of a second
        private const int MAX_TRIES = 20;       // Max of 10 seconds

        private Timer _timer;
        private DiskHealthManager _manager;
        private bool _isRunning;
        private int _count;

        public DiskHealthDataTimer(DiskHealthManager manager)
        {
            _manager = manager; 
            // Both due time and period are infinite, so the timer is created idle and fires only
            // after Start.
            _timer = new Timer(new TimerCallback(Tick), null, Timeout.Infinite, Timeout.Infinite);
            _isRunning = false;
        }

        public void Start()
        {
            _count = 0;
            // A due time of 0 makes the first Tick fire immediately, then every TIMER_PERIOD
            // milliseconds.
            _timer.Change(0, TIMER_PERIOD);
            _isRunning = true;
        }

        public void Stop()
        {
            // Parks the timer without disposing it, so Start can reuse it.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _isRunning =  false;
        }

        public bool IsRunning()
        {
            return _isRunning;
        }

        private void Tick(object state)
        {
            // The request is sent before the count check, so the tick that stops the timer still
            // sends one.
            _manager.RequestDiskHealthData();
            // The post-increment compares the old value. Ticks with _count 0 through 19 continue,
            // and the 21st tick, at 20 × 500 ms = 10 seconds after Start, stops the timer, giving
            // 21 requests in all.
            if (_count++ == MAX_TRIES)
            {
                Stop();
            }
        }
    }
}
