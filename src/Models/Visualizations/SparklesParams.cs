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
    public class SparklesParams : BindableBase, IParams
    {
        /// <summary>
        /// <c>true</c>, если эффект введён в режим настройки определённого пользователем цвета. В противном
        /// случае - <c>false</c>.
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
                // Must stay identical to the key read in the constructor.
                ApplicationData.Current.LocalSettings.Values["sparkles.cstmc"] = value;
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
                // Saved as the colour's string form and parsed back by TryGetColor.
                ApplicationData.Current.LocalSettings.Values["sparkles.c"] = value.ToString();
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
                // Stored as TotalSeconds, for example 30 s as 30.0.
                ApplicationData.Current.LocalSettings.Values["sparkles.cperiod"] = value.TotalSeconds;
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="SparklesParams"/>.
        /// </summary>
        public SparklesParams()
        {
            // Defaults remain for any missing key and must equal ResetDefaults.
            changeColorPeriod = TimeSpan.FromSeconds(30);
            isColorUserDefined = false;
            userColor = Colors.LightSalmon;

            // Fields are assigned directly, so loading writes nothing back and raises no
            // notifications.
            var s = ApplicationData.Current.LocalSettings.Values;
            // Read with the invariant culture as seconds, matching the setter's stored double.
            if (s.ContainsKey("sparkles.cperiod")) changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(s["sparkles.cperiod"], CultureInfo.InvariantCulture));
            s.TryGetBool("sparkles.cstmc", ref isColorUserDefined);
            s.TryGetColor("sparkles.c", ref userColor);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Setters persist each default and notify bindings.
            ChangeColorPeriod = TimeSpan.FromSeconds(30);
            IsColorUserDefined = false;
            UserColor = Colors.LightSalmon;
        }
    }
}
