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
    public class StarsParams : BindableBase, IParams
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
                // The key must match the one read in the constructor, or the saved choice is lost
                // on restart.
                ApplicationData.Current.LocalSettings.Values["stars.cstmc"] = value;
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
                ApplicationData.Current.LocalSettings.Values["stars.c"] = value.ToString();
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
                // Stored as TotalSeconds, for example 45 s as 45.0.
                ApplicationData.Current.LocalSettings.Values["stars.cperiod"] = value.TotalSeconds;
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="StarsParams"/>.
        /// </summary>
        public StarsParams()
        {
            // Defaults set first survive any missing key. They must stay equal to ResetDefaults.
            changeColorPeriod = TimeSpan.FromSeconds(30);
            isColorUserDefined = false;
            userColor = Colors.DodgerBlue;

            // Fields are filled directly, so construction neither writes to storage nor raises
            // notifications.
            var s = ApplicationData.Current.LocalSettings.Values;
            // Read with the invariant culture into seconds, matching the setter's format.
            if (s.ContainsKey("stars.cperiod")) changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(s["stars.cperiod"], CultureInfo.InvariantCulture));
            s.TryGetBool("stars.cstmc", ref isColorUserDefined);
            s.TryGetColor("stars.c", ref userColor);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Setters are used so every default is stored and announced.
            ChangeColorPeriod = TimeSpan.FromSeconds(30);
            IsColorUserDefined = false;
            UserColor = Colors.DodgerBlue;
        }
    }
}
