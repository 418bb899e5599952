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
    public class OilParams : BindableBase, ILasersBrushParams, IParams
    {
        /// <summary>
        /// Кисть эффекта.
        /// </summary>
        private LasersBrushType brush;

        /// <summary>
        /// Период изменения цвета эффекта в случае отказа пользователя от фиксированного цвета эффекта.
        /// <para>
        /// Влияет на эффекты, использующие кисть, выбранную из множества кистей.
        /// </para>
        /// </summary>
        private TimeSpan changeColorPeriod;

        /// <summary>
        /// Цвет частиц эффекта, задаваемый пользователем.
        /// <para>
        /// Влияет на эффекты, использующие кисть, равную <c>SolidColorBrush</c>.
        /// </para>
        /// </summary>
        private Color userColor;

        /// <summary>
        /// Получает или задаёт кисть эффекта.
        /// </summary>
        /// <value>
        /// Кисть эффекта.
        /// </value>
        public LasersBrushType Brush
        {
            get
            {
                return brush;
            }
            set
            {
                SetProperty<LasersBrushType>(ref brush, value, "Brush");
                // Stored as the enum's underlying int. Renumbering LasersBrushType members changes
                // what previously saved values mean.
                ApplicationData.Current.LocalSettings.Values["oil.brsh"] = (int)value;
            }
        }

        /// <summary>
        /// Получает или задаёт период изменения цвета эффекта в случае отказа пользователя от фиксированного цвета эффекта.
        /// <para>
        /// Влияет на эффекты, использующие кисть, выбранную из множества кистей.
        /// </para>
        /// </summary>
        /// <value>
        /// Период изменения цвета эффекта в случае отказа пользователя от фиксированного цвета эффекта.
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
                // Saved as TotalSeconds, the unit the constructor converts back with
                // TimeSpan.FromSeconds.
                ApplicationData.Current.LocalSettings.Values["oil.cperiod"] = value.TotalSeconds;
            }
        }

        /// <summary>
        /// Получает или задаёт цвет частиц эффекта, задаваемый пользователем.
        /// <para>
        /// Влияет на эффекты, использующие кисть, равную <c>SolidColorBrush</c>.
        /// </para>
        /// </summary>
        /// <value>
        /// Цвет частиц эффекта, задаваемый пользователем.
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
                // Stored as the colour's string form, and read back by TryGetColor under the same
                // key.
                ApplicationData.Current.LocalSettings.Values["oil.c"] = value.ToString();
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="OilParams"/>.
        /// </summary>
        public OilParams()
        {
            // Defaults are set first so that missing keys leave them untouched. They must match
            // ResetDefaults.
            brush = LasersBrushType.Multiple;
            changeColorPeriod = TimeSpan.FromSeconds(30);
            userColor = Color.FromArgb(255, 50, 200, 255);

            // Fields are assigned directly, so loading does not rewrite storage or raise
            // property-change notifications.
            var s = ApplicationData.Current.LocalSettings.Values;
            // The saved int is cast straight back to the enum, relying on the member numbering the
            // setter used when writing it.
            if (s.ContainsKey("oil.brsh")) brush = (LasersBrushType)Convert.ToInt32(s["oil.brsh"], CultureInfo.InvariantCulture);
            // Converted with the invariant culture, matching the double the setter stores as
            // seconds.
            if (s.ContainsKey("oil.cperiod")) changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(s["oil.cperiod"], CultureInfo.InvariantCulture));
            s.TryGetColor("oil.c", ref userColor);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Setting through the properties persists and announces each default. The values must
            // equal the constructor defaults.
            Brush = LasersBrushType.Multiple;
            ChangeColorPeriod = TimeSpan.FromSeconds(30);
            UserColor = Color.FromArgb(255, 50, 200, 255);
        }
    }
}
