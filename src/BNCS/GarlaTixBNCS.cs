/*
 * Declares plain data carriers with no behaviour: an on/off enum and structs describing a device's
 * status, a driver registration range and hosted-driver poll results. As structs they are copied
 * on assignment, but a copied poll-results value still shares the same PollResults list.
 */
using System;
using System.Collections.Generic;

namespace GarlaTix.BNCS
{
    #region ========= CSI Ini File Helper structs & enums =========
    /// <summary>
    /// With no explicit values, Off is 0 and On is 1.
    /// </summary>
    public enum CsiCache : int { Off, On }

    #endregion =========END CSI Ini File Helper structs & enums =========

    #region ========= Csi_GetLocalDeviceStatusEx helper structs ==========

    public struct CsiDeviceStatus
    {
        public uint DeviceID;
        public CsiIniFileVersion Version;
        public CsiIniFileType Type;
        public uint DatabaseSize0;
        public uint DatabaseSize1;
        public bool DatabaseDefined0;
        public bool DatabaseDefined1;
        public bool DatabaseDefined2;
        public bool DatabaseDefined3;
        public bool DatabaseDefined4;
        public bool DatabaseDefined5;
        public bool DatabaseDefined6;
        public bool DatabaseDefined7;
        public bool DatabaseDefined8;
        public bool DatabaseDefined9;
        public string PropertyString;
    }
    #endregion ========= Csi_GetLocalDeviceStatusEx helper structs ==========
    #region ========= Driver Registration structs & enums ==========

    public struct BncsRegistration
    {
        public uint DeviceNumber;
        public uint StartIndex;
        public uint EndIndex;
        public HostDriverType DriverType;
    }

    public struct BNCSHostedDriverPollResult
    {
        public string Value;
        public uint Index;
    }

    /// <summary>
    /// NumberOfResults is a separate field, and nothing here keeps it equal to PollResults.Count.
    /// </summary>
    public struct BNCSHostedDriverPollResults
    {
        public HostedDriverType Type;
        public List<BNCSHostedDriverPollResult> PollResults;
        public uint NumberOfResults;
    }
    #endregion ========= Driver Registration structs & enums ==========

}
