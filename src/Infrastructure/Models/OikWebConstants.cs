using System;
using System.ComponentModel;

namespace Belbeno.Oik.Web.Infrastructure.Models
{
    /// <summary>
    /// Bit flags combined into one 64-bit mask; bit 3 is not assigned.
    /// </summary>
    [Flags]
    public enum UserPermissions : ulong
    { 
        Tm = 1ul << 0, /* Просмотр ТС/ТИ/Объектов */
        Retro = 1ul << 1, /* Просмотр архива */
        Events = 1ul << 2, /* Просмотр журнала событий */
        SetStatus = 1ul << 4, /* Ручной ввод статусов */
        SetAnalog = 1ul << 5, /* Ручной ввод аналогов */
        Ack = 1ul << 6, /* Квитирование */
        Telecontrol = 1ul << 7, /* Телеуправление */
        ReadAllDocuments = 1ul << 8, /* Чтение всех документов */
        ReadCollectiveDocuments = 1ul << 9, /* Чтение коллективных документов */
        ReadGroupDocuments = 1ul << 10, /* Чтение групповых документов */
    }

    /// <summary>
    /// The Description attribute gives the display text; Undefined 0 is the default for an unset
    /// value.
    /// </summary>
    public enum DocumentType
    {
        [Description("-")]
        Undefined = 0,
        [Description("Оперативная схема")]
        Scheme = 1,
        [Description("SVG")]
        Svg = 2,
        [Description("Отчет")]
        Report = 3,
        [Description("Сводная панель Excel")]
        ExcelDashboard = 4,
        [Description("Сводная панель Web")]
        WebDashboard = 5,
        [Description("PDF")]
        Pdf = 6,
    }
}
