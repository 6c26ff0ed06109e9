/*
 * Holds one disk's health snapshot: identity, type, health status and reason, model, serial, size,
 * firmware, interface, SMART support, sense codes and volume GUIDs. Only the constructor does any
 * work.
 */
using System;
using System.Collections.Generic;

namespace IxtaNex
{
    public class DiskHealthData
    {
        public string DiskGuid;
        public uint DiskId;
        public DiskType Disktype;
        public HealthStatus HealthStatus;
        public string HealthReason;
        public string ModelNumber;
        public string SerialNumber;
        public UInt64 Size;
        public string Firmware;
        public string InterfaceType;
        public SmartStatus SmartSupported;
        public bool SmartEnabled;
        public uint AdditionalSenseCode;
        public uint AdditionalSenseCodeQualifier;
        public List<string> volumeGuidList;

        public DiskHealthData()
        {
            // Created empty so callers can add volume GUIDs without a null check.
            volumeGuidList = new List<string>();
        }
    }
}
