// Stand-in for the OIK TM/RB client library (not served by any registry): telecontrol and
// teleregulation. The TM server's devices are not driven: a command executed changes the tag's
// state in the stand-in tables and is logged as an event.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belbeno.Oik.Tm.Api;
using Belbeno.Oik.Tm.Interfaces;
using Dapper;

namespace Belbeno.Oik.Tm.Services
{
    public class TmTelecontrolService
    {
        /// <summary>
        /// The TM server's telecontrol right in a user's permissions mask.
        /// </summary>
        private const ulong TelecontrolRight = 1ul << 7;

        private readonly ICommonInfrastructure _infr;
        private readonly OikDataApi            _api;

        public TmTelecontrolService(ICommonInfrastructure infr, IOikDataApi api)
        {
            _infr = infr;
            _api  = (OikDataApi) api;
        }

        private bool HasRole => (_infr.TmUserInfo?.Permissions & TelecontrolRight) != 0;

        private static bool IsPositionCorrect(TmTag tag) =>
            (tag.Flags & (TmFlags.Unreliable | TmFlags.Invalid)) == 0;

        public TmTelecontrolValidationResult Validate(TmStatus status)
        {
            using var db = _api.Open();
            var telecontrol = db.ExecuteScalar<bool?>(
                "SELECT telecontrol FROM tm_statuses WHERE ch = @Ch AND rtu = @Rtu AND point = @Point",
                new { status.TmAddr.Ch, status.TmAddr.Rtu, status.TmAddr.Point });
            if (telecontrol != true || (status.Flags & TmFlags.ManuallyBlocked) != 0)
                return TmTelecontrolValidationResult.OnLineCheckOrTelemetryLocked;
            if (!HasRole)
                return TmTelecontrolValidationResult.NoRoleAssigned;
            if (!IsPositionCorrect(status) || status.S2Flags != TmS2Flags.None)
                return TmTelecontrolValidationResult.PositionIncorrect;
            return TmTelecontrolValidationResult.Ok;
        }

        /// <summary>
        /// Each condition of the status's script for the new position holds when the status it names is
        /// in the position it requires.
        /// </summary>
        public async Task<(bool, List<TmControlScriptCondition>)> CheckScriptExplicitly(TmStatus status, int newStatus)
        {
            await using var db = _api.Open();
            var conditions = (await db.QueryAsync<TmControlScriptCondition>(
                @"SELECT c.text, COALESCE(s.status = c.cond_status AND s.s2_flags = 0, false) AS isconditionmet
                  FROM tm_telecontrol_conditions AS c
                    LEFT JOIN tm_statuses AS s ON s.ch = c.cond_ch AND s.rtu = c.cond_rtu AND s.point = c.cond_point
                  WHERE c.ch = @Ch AND c.rtu = @Rtu AND c.point = @Point AND c.command = @newStatus
                  ORDER BY c.id",
                new { status.TmAddr.Ch, status.TmAddr.Rtu, status.TmAddr.Point, newStatus })).ToList();
            return (conditions.All(c => c.IsConditionMet), conditions);
        }

        public async Task<TmTelecontrolResult> ExecuteExplicitly(TmStatus status, int newStatus, bool checkScript)
        {
            if (checkScript && !(await CheckScriptExplicitly(status, newStatus)).Item1)
                return TmTelecontrolResult.ScriptNotMet;
            await using var db = _api.Open();
            var updated = await db.ExecuteAsync(
                @"UPDATE tm_statuses SET status = @newStatus, change_time = now(), update_time = now()
                  WHERE ch = @Ch AND rtu = @Rtu AND point = @Point",
                new { status.TmAddr.Ch, status.TmAddr.Rtu, status.TmAddr.Point, newStatus });
            if (updated == 0)
                return TmTelecontrolResult.TagNotFound;
            await _api.LogEvent(db, TmEventTypes.Control, status, "Телеуправление", newStatus == 1 ? "ВКЛ" : "ОТКЛ");
            status.Status = newStatus;
            return TmTelecontrolResult.Ok;
        }

        public TmTeleregulateValidationResult Validate(TmAnalog analog)
        {
            if (analog.Teleregulation == TmTeleregulation.None)
                return TmTeleregulateValidationResult.NotAnalogOrNoLimits;
            if (!HasRole)
                return TmTeleregulateValidationResult.NoRoleAssigned;
            if (!IsPositionCorrect(analog))
                return TmTeleregulateValidationResult.PositionIncorrect;
            return TmTeleregulateValidationResult.Ok;
        }

        public Task<TmTelecontrolResult> TeleregulateByStepUp(TmAnalog analog) => Regulate(analog, "value + reg_step", new { });

        public Task<TmTelecontrolResult> TeleregulateByStepDown(TmAnalog analog) => Regulate(analog, "value - reg_step", new { });

        public Task<TmTelecontrolResult> TeleregulateByCode(TmAnalog analog, int code) => Regulate(analog, "@code", new { code });

        public Task<TmTelecontrolResult> TeleregulateByValue(TmAnalog analog, float value) => Regulate(analog, "@value", new { value });

        private async Task<TmTelecontrolResult> Regulate(TmAnalog analog, string newValue, object parameters)
        {
            var args = new DynamicParameters(parameters);
            args.AddDynamicParams(new { analog.TmAddr.Ch, analog.TmAddr.Rtu, analog.TmAddr.Point });
            await using var db = _api.Open();
            var value = await db.ExecuteScalarAsync<float?>(
                $@"UPDATE tm_analogs SET value = {newValue}, change_time = now(), update_time = now()
                   WHERE ch = @Ch AND rtu = @Rtu AND point = @Point RETURNING value", args);
            if (value == null)
                return TmTelecontrolResult.TagNotFound;
            await _api.LogEvent(db, TmEventTypes.Control, analog, "Телерегулирование", value.Value.ToString());
            analog.Value = value.Value;
            return TmTelecontrolResult.Ok;
        }
    }
}
