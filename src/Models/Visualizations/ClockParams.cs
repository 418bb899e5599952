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
    public class ClockParams : BindableBase, IParams
    {
        /// <summary>
        /// <c>true</c>, если эффект часов введён в режим настройки определённого пользователем цвета. В противном
        /// случае - <c>false</c>.
        /// </summary>
        private bool isColorUserDefined;

        /// <summary>
        /// Цвет частицы часов, определённый непосредственно пользователем.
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
        /// <c>true</c>, если эффект часов введён в режим настройки определённого пользователем цвета. В противном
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
                // The key differs in style from the other effects but must stay identical to the
                // one the constructor reads.
                ApplicationData.Current.LocalSettings.Values["clock.isColorDefined"] = value;
            }
        }

        /// <summary>
        /// Получает или задаёт цвет частицы часов, определённый непосредственно пользователем.
        /// </summary>
        /// <value>
        /// Цвет частицы часов, определённый непосредственно пользователем.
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
                // Saved as the colour's string form under the key the constructor reads back.
                ApplicationData.Current.LocalSettings.Values["clock.color"] = value.ToString();
            }
        }

        /// <summary>
        /// Получает или задаёт период изменения цвета частицы в эффекте часов в случае отказа пользователя от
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
                ApplicationData.Current.LocalSettings.Values["clock.changeColorPeriod"] = value.TotalSeconds;
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="ClockParams"/>.
        /// </summary>
        public ClockParams()
        {
            // Defaults come first so any absent key keeps them. They must match ResetDefaults.
            changeColorPeriod = TimeSpan.FromSeconds(30);
            isColorUserDefined = false;
            userColor = Colors.Orange;

            // Loading assigns the fields, not the properties, so nothing is written back or
            // announced during construction.
            var s = ApplicationData.Current.LocalSettings.Values;
            // The double in seconds written by the setter is read with the invariant culture and
            // turned back into a TimeSpan.
            if (s.ContainsKey("clock.changeColorPeriod")) changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(s["clock.changeColorPeriod"], CultureInfo.InvariantCulture));
            s.TryGetBool("clock.isColorDefined", ref isColorUserDefined);
            s.TryGetColor("clock.color", ref userColor);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Goes through the setters so each default is stored and bound views update.
            ChangeColorPeriod = TimeSpan.FromSeconds(30);
            IsColorUserDefined = false;
            UserColor = Colors.Orange;
        }
    }
}
