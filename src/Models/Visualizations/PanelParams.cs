using Obdera.Common;
using Obdera.Common.Extensions;
using System;
using System.Globalization;
using Windows.Storage;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Параметры для обеспечения передачи графических эффектов в графическое окружение и хранения информации о состоянии.
    /// </summary>
    public class PanelParams : BindableBase, IParams
    {
        /// <summary>
        /// <c>true</c>, если эффект введён в режим настройки определённого пользователем цвета. В противном случае -
        /// <c>false</c>.
        /// </summary>
        private bool isColorUserDefined;

        /// <summary>
        /// Цвет частицы эффекта, определённый непосредственно пользователем.
        /// </summary>
        private Color userColor;

        /// <summary>
        /// Период изменения цвета в случае отказа пользователя от фиксированного цвета эффекта.
        /// </summary>
        private TimeSpan changeColorPeriod;

        /// <summary>
        /// Получает или задаёт значение, определяющее следует ли режим настройки определённого пользователем цвета.
        /// </summary>
        /// <value>
        /// <c>true</c>, если эффект введён в режим настройки определённого пользователем цвета. В противном
        /// случае - <c>false</c>.
        /// </value>
        public bool IsColorUserDefined
        {
            get
            {
                return isColorUserDefined;
            }
            set
            {
                SetProperty<bool>(ref isColorUserDefined, value, "IsColorUserDefined");
                // Persisted under the same key the constructor reads. Renaming either side loses
                // the saved choice.
                ApplicationData.Current.LocalSettings.Values["panel.cstmc"] = value;
            }
        }

        /// <summary>
        /// Получает или задаёт цвет частицы эффекта, определённый непосредственно пользователем.
        /// </summary>
        /// <value>
        /// Цвет частицы эффекта, определённый непосредственно пользователем.
        /// </value>
        public Color UserColor
        {
            get
            {
                return userColor;
            }
            set
            {
                SetProperty<Color>(ref userColor, value, "UserColor");
                // Stored as the colour's string form rather than the Color struct, and read back
                // by TryGetColor under the same key.
                ApplicationData.Current.LocalSettings.Values["panel.c"] = value.ToString();
            }
        }

        /// <summary>
        /// Получает или задаёт период изменения цвета частицы в эффекте в случае отказа пользователя от
        /// фиксированного цвета эффекта.
        /// </summary>
        /// <value>
        /// Период изменения цвета в случае отказа пользователя от фиксированного цвета эффекта.
        /// </value>
        public TimeSpan ChangeColorPeriod
        {
            get
            {
                return changeColorPeriod;
            }
            set
            {
                SetProperty<TimeSpan>(ref changeColorPeriod, value, "ChangeColorPeriod");
                // Saved as TotalSeconds, so a period of 1 min 30 s is stored as 90.0.
                ApplicationData.Current.LocalSettings.Values["panel.cperiod"] = value.TotalSeconds;
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="PanelParams"/>.
        /// </summary>
        public PanelParams()
        {
            // Field defaults are assigned before reading storage, so any key that is absent leaves
            // these values in place. They must match the values in ResetDefaults.
            changeColorPeriod = TimeSpan.FromSeconds(30);
            isColorUserDefined = false;
            userColor = Colors.White;

            // Stored values are written to the fields, not the properties. Loading therefore
            // neither writes back to local settings nor raises change notifications.
            var s = ApplicationData.Current.LocalSettings.Values;
            // The period is stored as total seconds in a double, matching the setter. For example,
            // 30 s is stored as 30.0, and fractional seconds survive the round trip.
            if (s.ContainsKey("panel.cperiod")) changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(s["panel.cperiod"], CultureInfo.InvariantCulture));
            // Passed by ref so the field keeps its default unless the helper assigns a stored
            // value.
            s.TryGetBool("panel.cstmc", ref isColorUserDefined);
            s.TryGetColor("panel.c", ref userColor);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Goes through the properties so each default is both persisted and announced to
            // bindings. The values must stay equal to the constructor defaults.
            ChangeColorPeriod = TimeSpan.FromSeconds(30);
            IsColorUserDefined = false;
            UserColor = Colors.White;
        }
    }
}
