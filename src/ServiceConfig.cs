/*
 * Holds string constants naming XML element names and child paths for a service configuration,
 * plus a small holder pairing each disk's detected type with its user-designated type.
 */
using System;

using Diskeeper.Core;
namespace IxtaNex
{
    public class ConfigNodeNames
    {
        public const string SCHEDULER = "Scheduler";
        public const string DAILY = "Daily";
        public const string WEEKLY = "Weekly";
        public const string ONETIME = "OneTime";

        public const string TRIGGERS = "Triggers";
        public const string TRIGGER = "Trigger";
        /// <summary>
        /// TRIGGERS and TRIGGER joined by a slash, the child-path form accepted by XPath selection.
        /// </summary>
        public const string TRIGGERS_TRIGGER = "Triggers/Trigger";

        /// <summary>
        /// DISKS and DISK joined by a slash, matching the TRIGGERS_TRIGGER pattern.
        /// </summary>
        public const string DISKS_DISK = "Disks/Disk";
        public const string DISKS = "Disks";
        public const string DISK = "Disk";
        public const string DISKNUM = "Num";
        public const string DETECTEDTYPE = "DetectedType";
        public const string USERDESIGNATEDTYPE = "UserDesignatedType";

        public const string SPACE_RECLAMATION_ENABLED = "SpaceReclamationEnabled";
        public const string SPACE_RECLAMATION = "SpaceReclamation";

        public const string FRAG_MITIGATION_ENABLED = "FragMitigationEnabled";
        public const string FRAG_MITIGATION = "FragMitigation";

        public const string INTELLI_MEMORY_ENABLED = "IntelliMemoryEnabled";
        public const string INTELLIWRITE_ENABLED = "IntelliWriteEnabled";
        public const string RT_WRT_FLAG = "RtWrtState";
        public const string AUTODEFRAG = "AutoDefrag";
        public const string BOOTTIMEDEFRAG = "BootTimeDefrag";
        
        public const string NAME = "Name";
        public const string TYPE = "Type";
        public const string ENABLE = "Enable";
    }

    /// <summary>
    /// Keeps the detected type separate from the user-designated type, so both remain available.
    /// </summary>
    public class DiskTypeInfo
    {
        public DISK_TYPE detectedDiskType;
        public DISK_TYPE userDesignatedDiskType;
    } //DiskTypeInfo
}
