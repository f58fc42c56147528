// Stand-in for the OIK TM/RB client library (not served by any registry): the data API. The TM and
// RB servers' state is read from and written to the stand-in tables (stubs/oik.sql) for real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Native.Interfaces;
using Belbeno.Oik.Tm.Utils;
using Dapper;
using Npgsql;

namespace Belbeno.Oik.Tm.Native.Api
{
    public class TmNative : ITmNative
    {
    }
}

namespace Belbeno.Oik.Tm.Api
{
    public class TmsApi : ITmsApi
    {
    }

    public class OikSqlApi : IOikSqlApi
    {
        public OikSqlConnection CreateConnection(int rbCid, int rbPort) =>
            new(new NpgsqlConnection(Tms.GetConnectionString(rbCid, rbPort)));
    }

    public class OikDataApi : IOikDataApi
    {
        private const string TagKey = "ch = @Ch AND rtu = @Rtu AND point = @Point";

        private ICommonInfrastructure _infr;

        public void SetInfrastructure(ICommonInfrastructure infr) => _infr = infr;

        internal TmUserInfo User => _infr.TmUserInfo;

        internal NpgsqlConnection Open() => TmServerStandIn.Open(Tms.GetConnectionString(_infr.TmCid));

        private static object Key(TmTag tag) => new { tag.TmAddr.Ch, tag.TmAddr.Rtu, tag.TmAddr.Point };

        internal async Task LogEvent(NpgsqlConnection db, TmEventTypes type, TmTag tag, string text, string state)
        {
            await db.ExecuteAsync(
                @"INSERT INTO tm_events (type, importance, text, state, username, tm_type, ch, rtu, point, class_id)
                  SELECT @Type, COALESCE(s.importance, 0), @Text, @State, @Username, @TmType, @Ch, @Rtu, @Point, s.class_id
                  FROM (SELECT 1) AS one LEFT JOIN tm_statuses AS s ON s.ch = @Ch AND s.rtu = @Rtu AND s.point = @Point AND @TmType = 1",
                new
                {
                    Type = (int) type, Text = text, State = state, Username = User?.Name, TmType = (int) tag.TmAddr.Type,
                    tag.TmAddr.Ch, tag.TmAddr.Rtu, tag.TmAddr.Point
                });
        }

        public async Task SetStatus(int ch, int rtu, int point, int status)
        {
            var tag = new TmStatus(new TmAddr(TmType.Status, ch, rtu, point));
            await using var db = Open();
            await db.ExecuteAsync(
                $"UPDATE tm_statuses SET status = @status, flags = flags | @manual, change_time = now(), update_time = now() WHERE {TagKey}",
                new { status, manual = (int) TmFlags.ManuallySet, Ch = ch, Rtu = rtu, Point = point });
            await LogEvent(db, TmEventTypes.ManualStatusSet, tag, "Ручная установка", status.ToString());
        }

        public async Task SwitchStatusManually(TmStatus status, bool alsoBlockManually)
        {
            var flags = TmFlags.ManuallySet | (alsoBlockManually ? TmFlags.ManuallyBlocked : TmFlags.None);
            await using var db = Open();
            await db.ExecuteAsync(
                $"UPDATE tm_statuses SET status = 1 - status, flags = flags | @flags, change_time = now(), update_time = now() WHERE {TagKey}",
                new { flags = (int) flags, status.TmAddr.Ch, status.TmAddr.Rtu, status.TmAddr.Point });
            await LogEvent(db, TmEventTypes.ManualStatusSet, status, "Ручное переключение", alsoBlockManually ? "Заблокирован" : "");
        }

        public Task UpdateStatus(TmStatus status) => UpdateStatuses(new[] { status });

        public async Task UpdateStatuses(IEnumerable<TmStatus> statuses)
        {
            await using var db = Open();
            foreach (var status in statuses)
            {
                var row = await db.QueryFirstOrDefaultAsync(
                    $"SELECT status, flags, s2_flags, change_time FROM tm_statuses WHERE {TagKey}", Key(status));
                if (row == null)
                {
                    status.Flags = TmFlags.Invalid;
                    continue;
                }
                status.Status     = row.status;
                status.Flags      = (TmFlags) row.flags;
                status.S2Flags    = (TmS2Flags) row.s2_flags;
                status.ChangeTime = row.change_time ?? default(DateTime);
            }
        }

        public Task UpdateAnalog(TmAnalog analog) => UpdateAnalogs(new[] { analog });

        public async Task UpdateAnalogs(IEnumerable<TmAnalog> analogs)
        {
            await using var db = Open();
            foreach (var analog in analogs)
            {
                var row = await db.QueryFirstOrDefaultAsync(
                    $"SELECT value, flags, change_time FROM tm_analogs WHERE {TagKey}", Key(analog));
                if (row == null)
                {
                    analog.Flags = TmFlags.Invalid;
                    continue;
                }
                analog.Value      = row.value;
                analog.Flags      = (TmFlags) row.flags;
                analog.ChangeTime = row.change_time ?? default(DateTime);
            }
        }

        public Task UpdateTagPropertiesAndClassData(TmTag tag) => UpdateTagsPropertiesAndClassData(new[] { tag });

        public async Task UpdateTagsPropertiesAndClassData(IEnumerable<TmTag> tags)
        {
            await using var db = Open();
            foreach (var tag in tags)
            {
                if (tag is TmStatus status)
                {
                    var row = await db.QueryFirstOrDefaultAsync(
                        $@"SELECT s.name, s.importance, s.class_id, c.* FROM tm_statuses AS s
                             LEFT JOIN tm_status_classes AS c ON c.id = s.class_id WHERE {TagKey}", Key(tag));
                    if (row == null)
                        continue;
                    status.Name = row.name;
                    status.Importance = row.importance;
                    status.ClassId = row.class_id;
                    status.CaptionOff = row.caption_off;
                    status.CaptionOn = row.caption_on;
                    status.CaptionBreak = row.caption_break;
                    status.CaptionMalfunction = row.caption_malfunction;
                    status.Flag1Name = row.flag1_name;
                    status.Flag2Name = row.flag2_name;
                    status.Flag3Name = row.flag3_name;
                    status.Flag4Name = row.flag4_name;
                    status.CaptionFlag1Off = row.caption_flag1_off;
                    status.CaptionFlag1On = row.caption_flag1_on;
                    status.CaptionFlag2Off = row.caption_flag2_off;
                    status.CaptionFlag2On = row.caption_flag2_on;
                    status.CaptionFlag3Off = row.caption_flag3_off;
                    status.CaptionFlag3On = row.caption_flag3_on;
                    status.CaptionFlag4Off = row.caption_flag4_off;
                    status.CaptionFlag4On = row.caption_flag4_on;
                }
                else if (tag is TmAnalog analog)
                {
                    var row = await db.QueryFirstOrDefaultAsync(
                        $"SELECT name, class_id, unit, precision, teleregulation FROM tm_analogs WHERE {TagKey}", Key(tag));
                    if (row == null)
                        continue;
                    analog.Name = row.name;
                    analog.ClassId = row.class_id;
                    analog.Unit = row.unit;
                    analog.Precision = row.precision;
                    analog.Teleregulation = (TmTeleregulation) row.teleregulation;
                }
            }
        }

        private const string EventColumns =
            "id, importance, time, text, state AS statestring, type, username, tm_type, ch, rtu, point";

        private static TmEvent ToEvent(dynamic row) => new()
        {
            Id = row.id, Importance = row.importance, Time = row.time, Text = row.text, StateString = row.statestring,
            Type = (TmEventTypes) row.type, Username = row.username,
            TmAddr = row.ch == null ? null : new TmAddr((TmType) row.tm_type, row.ch, row.rtu, row.point)
        };

        public async Task<IEnumerable<TmEvent>> GetEventsArchive(TmEventFilter filter)
        {
            var where = new List<string> { "time >= @StartTime", "time <= @EndTime" };
            if (filter.Types != TmEventTypes.None)
                where.Add("(type & @Types) <> 0");
            if (filter.Importances != TmEventImportances.None)
                where.Add("((1 << importance) & @Importances) <> 0");
            if (filter.TmAddrList.Count > 0)
                where.Add("(tm_type, ch, rtu, point) IN (SELECT * FROM unnest(@AddrTypes, @AddrChs, @AddrRtus, @AddrPoints))");
            if (filter.TmStatusClassIdList.Count > 0)
                where.Add("class_id = ANY(@ClassIds)");
            await using var db = Open();
            var rows = await db.QueryAsync(
                $"SELECT {EventColumns} FROM tm_events WHERE {string.Join(" AND ", where)} ORDER BY time, id",
                new
                {
                    StartTime = filter.StartTime ?? DateTime.MinValue, EndTime = filter.EndTime ?? DateTime.MaxValue,
                    Types = (int) filter.Types, Importances = (int) filter.Importances,
                    AddrTypes = filter.TmAddrList.Select(a => (int) a.Type).ToArray(),
                    AddrChs = filter.TmAddrList.Select(a => a.Ch).ToArray(),
                    AddrRtus = filter.TmAddrList.Select(a => a.Rtu).ToArray(),
                    AddrPoints = filter.TmAddrList.Select(a => a.Point).ToArray(),
                    ClassIds = filter.TmStatusClassIdList.ToArray()
                });
            return rows.Select(ToEvent).ToList();
        }

        public async Task<TmEventElix> GetCurrentEventsElix()
        {
            await using var db = Open();
            return new TmEventElix(1, (ulong) await db.ExecuteScalarAsync<long>("SELECT COALESCE(MAX(id), 0) FROM tm_events"));
        }

        /// <summary>
        /// The events after the counter given, and the counter after the last of them.
        /// </summary>
        public async Task<(List<TmEvent>, TmEventElix)> GetCurrentEvents(TmEventElix elix)
        {
            await using var db = Open();
            var rows = await db.QueryAsync(
                $"SELECT {EventColumns} FROM tm_events WHERE id > @M ORDER BY id", new { M = (decimal) elix.M });
            var events = rows.Select(ToEvent).ToList();
            return (events, new TmEventElix(elix.R, events.Count > 0 ? (ulong) events[^1].Id : elix.M));
        }

        private async Task<List<(DateTime Time, float Value, bool Unreliable)>> ReadArchive(
            string table, TmAnalog analog, TmAnalogRetroFilter filter, int retroIndex = 0)
        {
            await using var db = Open();
            var rows = await db.QueryAsync<(DateTime, float, bool)>(
                $@"SELECT time, value, unreliable FROM {table}
                   WHERE {TagKey} AND time >= @StartTime AND time <= @EndTime {(table == "tm_analog_retro" ? "AND retro_index = @retroIndex" : "")}
                   ORDER BY time",
                new { analog.TmAddr.Ch, analog.TmAddr.Rtu, analog.TmAddr.Point, filter.StartTime, filter.EndTime, retroIndex });
            return rows.ToList();
        }

        /// <summary>
        /// One interval per step from the start; a step of 0 makes the whole period one interval.
        /// An interval without values is unreliable.
        /// </summary>
        private static IEnumerable<(DateTime Time, List<(DateTime Time, float Value, bool Unreliable)> Values)> Intervals(
            List<(DateTime Time, float Value, bool Unreliable)> values, TmAnalogRetroFilter filter)
        {
            var step = filter.Step > 0 ? TimeSpan.FromSeconds(filter.Step) : filter.EndTime - filter.StartTime + TimeSpan.FromTicks(1);
            for (var time = filter.StartTime; time <= filter.EndTime; time += step)
            {
                var end = time + step;
                yield return (time, values.Where(v => v.Time >= time && v.Time < end).ToList());
            }
        }

        public async Task<IEnumerable<TmAnalogImpulseArchiveInstant>> GetImpulseArchiveInstant(TmAnalog analog, TmAnalogRetroFilter filter) =>
            (await ReadArchive("tm_impulse_archive", analog, filter))
            .Select(v => new TmAnalogImpulseArchiveInstant { Time = v.Time, Value = v.Value, IsUnreliable = v.Unreliable })
            .ToList();

        public async Task<IEnumerable<TmAnalogImpulseArchiveAverage>> GetImpulseArchiveAverage(TmAnalog analog, TmAnalogRetroFilter filter) =>
            Intervals(await ReadArchive("tm_impulse_archive", analog, filter), filter)
                .Select(i => i.Values.Count == 0
                    ? new TmAnalogImpulseArchiveAverage { Time = i.Time, IsUnreliable = true }
                    : new TmAnalogImpulseArchiveAverage
                    {
                        Time = i.Time, AvgValue = i.Values.Average(v => v.Value), MinValue = i.Values.Min(v => v.Value),
                        MaxValue = i.Values.Max(v => v.Value), IsUnreliable = i.Values.Any(v => v.Unreliable)
                    })
                .ToList();

        public async Task<IEnumerable<TmAnalogRetro>> GetAnalogRetro(TmAnalog analog, TmAnalogRetroFilter filter, int retroIndex = 0)
        {
            var values = await ReadArchive("tm_analog_retro", analog, filter, retroIndex);
            if (filter.Step <= 0)
                return values.Select(v => new TmAnalogRetro { Time = v.Time, Value = v.Value, IsUnreliable = v.Unreliable }).ToList();
            return Intervals(values, filter)
                .Select(i => new TmAnalogRetro
                {
                    Time = i.Time, Value = i.Values.Count == 0 ? 0 : i.Values.Average(v => v.Value),
                    IsUnreliable = i.Values.Count == 0 || i.Values.Any(v => v.Unreliable)
                })
                .ToList();
        }

        /// <summary>
        /// Empty names while the server service is not connected.
        /// </summary>
        public Task<(string, string)> GetCurrentServerName() =>
            Task.FromResult(_infr.ServerService.IsConnected ? Tms.GetServerName(_infr.TmCid) : ("", ""));

        public async Task<DateTime?> GetSystemTime()
        {
            await using var db = Open();
            return await db.ExecuteScalarAsync<DateTime>("SELECT LOCALTIMESTAMP");
        }

        public async Task<string> GetChannelName(int ch)
        {
            await using var db = Open();
            return await db.ExecuteScalarAsync<string>("SELECT name FROM tm_channels WHERE ch = @ch", new { ch });
        }

        public async Task<string> GetRtuName(int ch, int rtu)
        {
            await using var db = Open();
            return await db.ExecuteScalarAsync<string>("SELECT name FROM tm_rtus WHERE ch = @ch AND rtu = @rtu", new { ch, rtu });
        }

        private static (List<string> Where, DynamicParameters Parameters) FilterTags(TmTagFilter filter)
        {
            var where = new List<string> { "(flags & @Flags) = @Flags" };
            var parameters = new DynamicParameters(new { Flags = (int) filter.Flags, ClassIds = filter.ClassIdList.ToArray() });
            if (filter.ClassIdList.Count > 0)
                where.Add("class_id = ANY(@ClassIds)");
            foreach (var (column, time) in new[] { ("change_time", filter.ChangeTime), ("update_time", filter.UpdateTime) })
            {
                if (time == null)
                    continue;
                parameters.Add(column, DateTime.Now.AddMinutes(-time.Value.Minutes));
                where.Add(time.Value.Option == TmTagFilterTimeOption.Newer
                    ? $"{column} >= @{column}"
                    : $"({column} < @{column} OR {column} IS NULL)");
            }
            return (where, parameters);
        }

        private async Task<IEnumerable<T>> QueryTags<T>(string table, List<string> where, object parameters, Func<TmAddr, T> create)
            where T : TmTag
        {
            IEnumerable<(int, int, int)> addrs;
            await using (var db = Open())
                addrs = await db.QueryAsync<(int, int, int)>(
                    $"SELECT ch, rtu, point FROM {table} WHERE {string.Join(" AND ", where)} ORDER BY ch, rtu, point", parameters);
            var type = typeof(T) == typeof(TmStatus) ? TmType.Status : TmType.Analog;
            var tags = addrs.Select(a => create(new TmAddr(type, a.Item1, a.Item2, a.Item3))).ToList();
            await UpdateTagsPropertiesAndClassData(tags);
            if (tags is List<TmStatus> statuses)
                await UpdateStatuses(statuses);
            if (tags is List<TmAnalog> analogs)
                await UpdateAnalogs(analogs);
            return tags;
        }

        public Task<IEnumerable<TmStatus>> LookupStatuses(TmStatusFilter filter)
        {
            var (where, parameters) = FilterTags(filter);
            if (filter.S2Status != null)
            {
                where.Add("(CASE WHEN (s2_flags & 2) <> 0 THEN 3 WHEN (s2_flags & 1) <> 0 THEN 2 ELSE status END) = @S2Status");
                parameters.Add("S2Status", filter.S2Status);
            }
            return QueryTags("tm_statuses", where, parameters, a => new TmStatus(a));
        }

        public Task<IEnumerable<TmAnalog>> LookupAnalogs(TmAnalogFilter filter)
        {
            var (where, parameters) = FilterTags(filter);
            return QueryTags("tm_analogs", where, parameters, a => new TmAnalog(a));
        }

        public async Task<IEnumerable<TmAlert>> GetAlerts()
        {
            await using var db = Open();
            var rows = await db.QueryAsync("SELECT id, importance, time, text, tm_type, ch, rtu, point FROM tm_alerts ORDER BY time DESC, id");
            return rows.Select(r => new TmAlert
            {
                Id = r.id, Importance = r.importance, Time = r.time, Text = r.text,
                TmAddr = r.ch == null ? null : new TmAddr((TmType) r.tm_type, r.ch, r.rtu, r.point)
            }).ToList();
        }

        public async Task<IEnumerable<TmClassStatus>> GetStatusClasses()
        {
            await using var db = Open();
            return (await db.QueryAsync<TmClassStatus>("SELECT id, name FROM tm_status_classes ORDER BY id")).ToList();
        }

        public async Task<IEnumerable<TmClassAnalog>> GetAnalogClasses()
        {
            await using var db = Open();
            return (await db.QueryAsync<TmClassAnalog>("SELECT id, name FROM tm_analog_classes ORDER BY id")).ToList();
        }

        public async Task<IEnumerable<TmChannel>> GetTmTreeChannels()
        {
            await using var db = Open();
            return (await db.QueryAsync<TmChannel>("SELECT ch AS channelid, name FROM tm_channels ORDER BY ch")).ToList();
        }

        public async Task<IEnumerable<TmRtu>> GetTmTreeRtus(int ch)
        {
            await using var db = Open();
            return (await db.QueryAsync<TmRtu>(
                "SELECT ch AS channelid, rtu AS rtuid, name FROM tm_rtus WHERE ch = @ch ORDER BY rtu", new { ch })).ToList();
        }

        public Task<IEnumerable<TmStatus>> GetTmTreeStatuses(int ch, int rtu) =>
            QueryTags("tm_statuses", new List<string> { "ch = @ch", "rtu = @rtu" }, new { ch, rtu }, a => new TmStatus(a));

        public Task<IEnumerable<TmAnalog>> GetTmTreeAnalogs(int ch, int rtu) =>
            QueryTags("tm_analogs", new List<string> { "ch = @ch", "rtu = @rtu" }, new { ch, rtu }, a => new TmAnalog(a));
    }
}
