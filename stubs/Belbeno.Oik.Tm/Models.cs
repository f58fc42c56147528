// Stand-in for the OIK TM/RB client library (not served by any registry): the tag, event, archive
// and user models, with the members the web service maps and calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Belbeno.Oik.Tm.Utils;

namespace Belbeno.Oik.Tm.Interfaces
{
    public enum TmType
    {
        Unknown = 0,
        Status = 1,
        Analog = 2,
    }

    /// <summary>
    /// A tag address: channel 0-254, RTU 1-255, point 1-65535, packed as ch &lt;&lt; 24 | rtu &lt;&lt; 16 | point.
    /// </summary>
    public class TmAddr
    {
        public TmType Type { get; }
        public int Ch { get; }
        public int Rtu { get; }
        public int Point { get; }

        public TmAddr(TmType type, int ch, int rtu, int point)
        {
            Type = type;
            Ch = ch;
            Rtu = rtu;
            Point = point;
        }

        public TmAddr(TmType type, uint addr) : this(type, (int) (addr >> 24), (int) (addr >> 16) & 0xFF, (int) (addr & 0xFFFF))
        {
        }

        public (int, int, int) GetTuple() => (Ch, Rtu, Point);

        public int ToSqlTma() => unchecked((Ch << 24) | (Rtu << 16) | Point);

        public override string ToString() => $"{Ch}:{Rtu}:{Point}";
    }

    public abstract class TmTag
    {
        public TmAddr TmAddr { get; }
        public string Name { get; set; }
        public int? ClassId { get; set; }
        public TmFlags Flags { get; set; }
        public DateTime ChangeTime { get; set; }

        protected TmTag(TmAddr tmAddr)
        {
            TmAddr = tmAddr;
        }
    }

    public class TmStatus : TmTag
    {
        public int Status { get; set; }
        public TmS2Flags S2Flags { get; set; }
        public int Importance { get; set; }
        public string CaptionOff { get; set; }
        public string CaptionOn { get; set; }
        public string CaptionBreak { get; set; }
        public string CaptionMalfunction { get; set; }
        public string Flag1Name { get; set; }
        public string Flag2Name { get; set; }
        public string Flag3Name { get; set; }
        public string Flag4Name { get; set; }
        public string CaptionFlag1On { get; set; }
        public string CaptionFlag1Off { get; set; }
        public string CaptionFlag2On { get; set; }
        public string CaptionFlag2Off { get; set; }
        public string CaptionFlag3On { get; set; }
        public string CaptionFlag3Off { get; set; }
        public string CaptionFlag4On { get; set; }
        public string CaptionFlag4Off { get; set; }

        public TmStatus(TmAddr tmAddr) : base(tmAddr)
        {
        }
    }

    public class TmAnalog : TmTag
    {
        public float Value { get; set; }
        public string Unit { get; set; }
        public int Precision { get; set; }
        public TmTeleregulation Teleregulation { get; set; }

        public TmAnalog(TmAddr tmAddr) : base(tmAddr)
        {
        }
    }

    [Flags]
    public enum TmFlags
    {
        None = 0,
        Unreliable = 1 << 0,
        Invalid = 1 << 1,
        Abnormal = 1 << 2,
        ManuallyBlocked = 1 << 3,
        ManuallySet = 1 << 4,
    }

    /// <summary>
    /// The second bit of a two-bit status: break (10) and malfunction (11).
    /// </summary>
    [Flags]
    public enum TmS2Flags
    {
        None = 0,
        Break = 1 << 0,
        Malfunction = 1 << 1,
    }

    public enum TmTeleregulation
    {
        None = 0,
        Step = 1,
        Code = 2,
        Value = 3,
    }

    [Flags]
    public enum TmEventTypes
    {
        None = 0,
        [Description("Изменение состояния")]
        StatusChange = 1 << 0,
        [Description("Тревога")]
        Alarm = 1 << 1,
        [Description("Телеуправление")]
        Control = 1 << 2,
        [Description("Ручной ввод")]
        ManualStatusSet = 1 << 3,
        [Description("Квитирование")]
        Acknowledge = 1 << 4,
    }

    /// <summary>
    /// One bit per importance 0-3.
    /// </summary>
    [Flags]
    public enum TmEventImportances
    {
        None = 0,
        Imp0 = 1 << 0,
        Imp1 = 1 << 1,
        Imp2 = 1 << 2,
        Imp3 = 1 << 3,
    }

    public class TmEvent
    {
        public long Id { get; init; }
        public int Importance { get; init; }
        public DateTime? Time { get; init; }
        public string Text { get; init; }
        public string StateString { get; init; }
        public TmEventTypes Type { get; init; }
        public string TypeString => Type.GetDescription();
        public string Username { get; init; }
        public TmAddr TmAddr { get; init; }
        public string TmAddrString => TmAddr?.ToString() ?? "";
    }

    /// <summary>
    /// The event counter: R names the journal, M counts its messages.
    /// </summary>
    public class TmEventElix
    {
        public uint R { get; }
        public ulong M { get; }

        public TmEventElix(uint r, ulong m)
        {
            R = r;
            M = m;
        }
    }

    /// <summary>
    /// Empty types, importances and lists do not filter.
    /// </summary>
    public class TmEventFilter
    {
        public DateTime? StartTime { get; }
        public DateTime? EndTime { get; }
        public TmEventTypes Types { get; }
        public TmEventImportances Importances { get; }
        public List<TmAddr> TmAddrList { get; } = new();
        public List<int> TmStatusClassIdList { get; set; } = new();

        public TmEventFilter(DateTime? startTime, DateTime? endTime, TmEventTypes types, TmEventImportances importances)
        {
            StartTime = startTime;
            EndTime = endTime;
            Types = types;
            Importances = importances;
        }
    }

    /// <summary>
    /// Step in seconds; 0 gives the values as stored.
    /// </summary>
    public class TmAnalogRetroFilter
    {
        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
        public int Step { get; }

        public TmAnalogRetroFilter(DateTime startTime, DateTime endTime, int step = 0)
        {
            StartTime = startTime;
            EndTime = endTime;
            Step = step;
        }
    }

    public class TmAnalogRetro
    {
        public float Value { get; init; }
        public DateTime? Time { get; init; }
        public bool IsUnreliable { get; init; }
    }

    public class TmAnalogImpulseArchiveInstant
    {
        public float Value { get; init; }
        public DateTime? Time { get; init; }
        public bool IsUnreliable { get; init; }
    }

    public class TmAnalogImpulseArchiveAverage
    {
        public float AvgValue { get; init; }
        public float MinValue { get; init; }
        public float MaxValue { get; init; }
        public DateTime? Time { get; init; }
        public bool IsUnreliable { get; init; }
    }

    public enum TmTagFilterTimeOption
    {
        /// <summary>Within the last N minutes.</summary>
        Newer = 1,
        /// <summary>Not within the last N minutes.</summary>
        Older = 2,
    }

    /// <summary>
    /// Flags: every flag given must be set. Empty class lists and absent options do not filter.
    /// </summary>
    public abstract class TmTagFilter
    {
        public TmFlags Flags { get; set; }
        public List<int> ClassIdList { get; } = new();
        public (TmTagFilterTimeOption Option, int Minutes)? ChangeTime { get; private set; }
        public (TmTagFilterTimeOption Option, int Minutes)? UpdateTime { get; private set; }

        public void AddClassIdList(IEnumerable<int> classIds) => ClassIdList.AddRange(classIds);

        public void AddChangeTime(TmTagFilterTimeOption? option, int minutes) =>
            ChangeTime = option.HasValue ? (option.Value, minutes) : null;

        public void AddUpdateTime(TmTagFilterTimeOption? option, int minutes) =>
            UpdateTime = option.HasValue ? (option.Value, minutes) : null;
    }

    public class TmStatusFilter : TmTagFilter
    {
        /// <summary>
        /// 0 off, 1 on, 2 break, 3 malfunction.
        /// </summary>
        public int? S2Status { get; private set; }

        public static TmStatusFilter Create() => new();

        public void AddS2Status(int? s2Status) => S2Status = s2Status;
    }

    public class TmAnalogFilter : TmTagFilter
    {
        public static TmAnalogFilter Create() => new();
    }

    public enum TmPlacardPosition
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3,
    }

    public enum TmPlacardAction
    {
        None = 0,
        BlockTelecontrol = 1,
    }

    public enum TobBindingType
    {
        Unknown = 0,
        Source = 1,
        Analog = 2,
    }

    public class TmClassStatus
    {
        public int Id { get; init; }
        public string Name { get; init; }
    }

    public class TmClassAnalog
    {
        public int Id { get; init; }
        public string Name { get; init; }
    }

    public class TmChannel
    {
        public int ChannelId { get; init; }
        public string Name { get; init; }
    }

    public class TmRtu
    {
        public int ChannelId { get; init; }
        public int RtuId { get; init; }
        public string Name { get; init; }
    }

    public class TmAlert
    {
        public int Id { get; init; }
        public int Importance { get; init; }
        public DateTime Time { get; init; }
        public string Text { get; init; }
        public TmAddr TmAddr { get; init; }
    }

    /// <summary>
    /// Permissions: the user's rights mask on the TM server.
    /// </summary>
    public class TmUserInfo
    {
        public int Id { get; init; }
        public string Name { get; init; }
        public int? GroupId { get; init; }
        public ulong Permissions { get; init; }
    }

    public class TmServerFeatures
    {
    }

    public class TmControlScriptCondition
    {
        public bool IsConditionMet { get; init; }
        public string Text { get; init; }
    }

    public enum TmTelecontrolValidationResult
    {
        Ok = 0,
        OnLineCheckOrTelemetryLocked = 1,
        NoRoleAssigned = 2,
        PositionIncorrect = 3,
    }

    public enum TmTeleregulateValidationResult
    {
        Ok = 0,
        NotAnalogOrNoLimits = 1,
        NoRoleAssigned = 2,
        PositionIncorrect = 3,
    }

    public enum TmTelecontrolResult
    {
        [Description("Выполнено")]
        Ok = 0,
        [Description("Сигнал не найден на сервере")]
        TagNotFound = 1,
        [Description("Условия выдачи команды не выполнены")]
        ScriptNotMet = 2,
    }

    public enum LicenseFeature
    {
        WebClient10 = 1,
        DateBuild = 2,
    }
}
