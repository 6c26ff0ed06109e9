/*
 * A plain record describing one volume: its names, label, drive letter, mount point, GUID, file
 * system, size, free space, cluster size, drive type, physical disk number and several boolean
 * properties. It has no behaviour of its own and checks none of its fields.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using Diskeeper.Core;

namespace IxtaNex
{
    public class VolumeData
    {
        public string VolumeName;
        public string FileSystem;
        public string VolumeLabel;
        public System.UInt64 DiskSize;
        public System.UInt64 FreeSpace;
        public System.UInt32 uDriveType;
        public string VolumeCLSID;
        public string DriveLetter;
        public string MountPoint;
        public string VolGUID;
        public bool bIsLabelUnique;
        public System.UInt32 dwBytesPerCluster;
        public bool bIsVSSEnabledVol; 
        public bool bIsDifferencingVol;
        public bool bIsSSDRegardlessLicense;
        public bool bIsRASD;
        public System.UInt32    dwPhysicalDiskNum;
        public string Name;
    }
}
