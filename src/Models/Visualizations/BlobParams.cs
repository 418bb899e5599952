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
    public class BlobParams : BindableBase, IParams
    {
        /// <summary>
        /// <c>true</c>, если эффект капель введён в режим настройки определённого пользователем цвета. В противном
        /// случае - <c>false</c>.
        /// </summary>
        private bool isColorUserDefined;

        /// <summary>
        /// Цвет частицы капель, определённый непосредственно пользователем.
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
        /// <c>true</c>, если эффект капель введён в режим настройки определённого пользователем цвета. В противном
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
                ApplicationData.Current.LocalSettings.Values["blob.isColorDefined"] = value;
            }
        }

        /// <summary>
        /// Получает или задаёт цвет частицы капель, определённый непосредственно пользователем.
        /// </summary>
        /// <value>
        /// Цвет частицы капель, определённый непосредственно пользователем.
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
                // Saved as the colour's string form under the key TryGetColor reads.
                ApplicationData.Current.LocalSettings.Values["blob.color"] = value.ToString();
            }
        }

        /// <summary>
        /// Получает или задаёт период изменения цвета частицы в эффекте капель в случае отказа пользователя от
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
                // Stored as TotalSeconds. The 5 s default is stored as 5.0.
                ApplicationData.Current.LocalSettings.Values["blob.changeColorPeriod"] = value.TotalSeconds;
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="BlobParams"/>.
        /// </summary>
        public BlobParams()
        {
            // This effect's default period is 5 s, not the 30 s used by most others. ResetDefaults
            // must use the same value.
            changeColorPeriod = TimeSpan.FromSeconds(5);
            isColorUserDefined = false;
            userColor = Colors.LightGray;

            // Direct field assignment keeps loading from writing settings back or raising
            // notifications.
            var s = ApplicationData.Current.LocalSettings.Values;
            // The seconds value is read with the invariant culture, matching what the setter
            // stores.
            if (s.ContainsKey("blob.changeColorPeriod")) changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(s["blob.changeColorPeriod"], CultureInfo.InvariantCulture));
            s.TryGetBool("blob.isColorDefined", ref isColorUserDefined);
            s.TryGetColor("blob.color", ref userColor);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Setting through the properties persists the defaults and updates bindings.
            ChangeColorPeriod = TimeSpan.FromSeconds(5);
            IsColorUserDefined = false;
            UserColor = Colors.LightGray;
        }
    }
}
