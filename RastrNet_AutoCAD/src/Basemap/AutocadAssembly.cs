using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;

namespace Basemap
{
    public static partial class LicenseGate
    {
        #region Статические модульные поля

        /// <summary>
        /// One shared instance serves every registration check.
        /// </summary>
        private static readonly LicenseRegistrationCheck RegistrationCheck = new();

        #endregion

        #region Методы регистрации и создания форм

        /// <summary>
        /// Передаёт признак работы под AutoCAD в ядро.
        /// </summary>
        public static void ApplyAutoCadFlag()
        {
            // The flag is copied on every call rather than once, so the core always sees the
            // current value of RasterState.IsAutoCAD.
            RastrNet.Core.NativeMethods.IsAutoCAD = RasterState.IsAutoCAD;
        }

        /// <summary>
        /// Возвращает true — сборка считается активированной.
        /// </summary>
        public static bool IsActivated() => true;

        /// <summary>
        /// Готовность к работе — лицензионный гейт.
        /// </summary>
        public static bool IsReady() => LicenseGate2.IsLicensed();

        /// <summary>
        /// Проверка ключа регистрации.
        /// </summary>
        public static bool HasValidKey() => RegistrationCheck.IsRegistered();

        /// <summary>
        /// Заглушка.
        /// </summary>
        public static void ClearSession() { }

        /// <summary>
        /// Проверка регистрации.
        /// </summary>
        public static bool CheckRegistration()
        {
            ApplyAutoCadFlag();
            return RegistrationCheck.IsRegistered();
        }

        /// <summary>
        /// Создание формы регистрации.
        /// </summary>
        public static Form CreateRegistrationForm()
        {
            ApplyAutoCadFlag();
            return new RastrNet.Ui.FrmRegistration();
        }

        /// <summary>
        /// Создание формы параметров.
        /// </summary>
        public static Form CreateParameterForm() => new RastrNet.Ui.FrmParameterStub();

        /// <summary>
        /// Создание формы очистки параметров.
        /// </summary>
        public static Form CreateCleanParameterForm() => new RastrNet.Ui.FrmCleanParametrStub();

        /// <summary>
        /// Создание формы выбора группы/объектов.
        /// </summary>
        public static Form CreateSelectForm(List<RasterGroupItem> objects) => new RastrNet.Ui.FrmSelectStub(objects);

        /// <summary>
        /// Форма входа в аккаунт.
        /// </summary>
        public static Form CreateLoginForm() => new RastrNet.Ui.FrmLoginStub();

        /// <summary>
        /// Открытие XML — заглушка с MessageBox.
        /// </summary>
        public static void ShowOpenXmlStub() => MessageBox.Show("ЗАГЛУШКА: Open_Xml — шаг 4");

        /// <summary>
        /// Сохранение XML — заглушка с MessageBox.
        /// </summary>
        public static void ShowSaveXmlStub() => MessageBox.Show("ЗАГЛУШКА: Save_Xml — шаг 4");

        /// <summary>
        /// Возвращает объекты группы по имени; сейчас — пустой список.
        /// </summary>
        public static List<Autodesk.AutoCAD.DatabaseServices.ObjectId> FindGroupObjects(object name_group)
        {
            return new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        }

        /// <summary>
        /// Заглушка.
        /// </summary>
        public static void SetGroupName(string s)
        {
        }

        /// <summary>
        /// Заглушка.
        /// </summary>
        public static void SetGroupNameVisible(string s, bool b) { }

        #endregion
    }

    /// <summary>
    /// Статическое состояние плагина: индексы и значения параметров, списки объектов.
    /// </summary>
    public static class RasterState
    {
        #region Константы индексов параметров

        /// <summary>
        /// Indices into SlotValues.
        /// </summary>
        public const int FirstSlot  = 0;
        public const int SecondSlot = 1;
        public const int ThirdSlot  = 2;
        public const int FourthSlot = 3;
        public const int FifthSlot  = 5;
        public const int SixthSlot  = 6;

        // Строковое значение параметра по индексу
        public static string GetSlotString(int slot) => SlotValues[slot] as string ?? "";

        #endregion

        #region Статические поля

        public static bool IsAutoCAD = true;
        public static bool IsDebugMode = false;

        public static string LastPath = "";
        public static string LastFileName = "";

        /// <summary>
        /// Static lists, shared by every document opened in the session.
        /// </summary>
        public static List<ObjectId> SelectedObjects = new();
        public static List<ObjectId> PendingObjects = new();

        public static bool ParamsLocked = false;
        public static bool ParamsSilent = false;
        public static int  CurrentIndex;
        public static bool IsDirty = false;
        public static int  SelectedIndex;
        public static string? ActiveFileTag;
        public static int  PendingCount;
        public static bool IsBusy;

        /// <summary>
        /// This value equals DateTime.MinValue.
        /// </summary>
        public static DateTime LastSeenDate = new DateTime(1, 1, 1);

        /// <summary>
        /// 81 slots, so valid indices run from 0 to 80, and any other index throws
        /// IndexOutOfRangeException. Slots start as null, and GetSlotString returns "" for null or
        /// non-string entries.
        /// </summary>
        public static object[] SlotValues = new object[81];

        #endregion
    }

    /// <summary>Растровый объект группы: идентификатор, имя файла и имя группы.</summary>
    public class RasterGroupItem
    {
        public ObjectId RasterObjectId;
        public string Name = "";
        public string GroupName = "";
        public override string ToString() => GroupName + ": " + Name;
    }

    /// <summary>
    /// The constructor orders the corners, so Left &lt;= Right and Bottom &lt;= Top whatever order
    /// the points come in. For example, (10, 5, 2, 8) gives Left 2, Right 10, Bottom 5, Top 8.
    /// Intersects uses strict comparisons, so rectangles that only share an edge do not intersect.
    /// </summary>
    public struct ScreenRect
    {
        public double Left, Bottom, Right, Top;
        public ScreenRect(double x1, double y1, double x2, double y2)
        {
            Left = Math.Min(x1, x2);
            Right = Math.Max(x1, x2);
            Bottom = Math.Min(y1, y2);
            Top = Math.Max(y1, y2);
        }
        // Проверка пересечения двух прямоугольников
        public bool Intersects(ScreenRect other) =>
            Left < other.Right && other.Left < Right &&
            Bottom < other.Top && other.Bottom < Top;
    }
}
