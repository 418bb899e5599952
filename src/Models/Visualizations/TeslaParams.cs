using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Параметры для обеспечения передачи графических эффектов в графическое окружение и хранения информации о состоянии.
    /// </summary>
    public class TeslaParams : BindableBase, IParams
    {
        /// <summary>
        /// <c>true</c>, если эффект Тесла введён в режим настройки определённого пользователем цвета. В противном
        /// случае - <c>false</c>.
        /// </summary>
        private bool isColorUserDefined;

        /// <summary>
        /// Цвет частицы, определённый непосредственно пользователем.
        /// </summary>
        private Color userColor;

        /// <summary>
        /// Получает или задаёт значение, определяющее следует ли режим настройки определённого пользователем цвета.
        /// </summary>
        /// <value>
        /// <c>true</c>, если эффект Тесла введён в режим настройки определённого пользователем цвета. В противном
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
                // Must stay identical to the key the constructor reads back.
                ApplicationData.Current.LocalSettings.Values["tesla.isColorDefined"] = value;
            }
        }

        /// <summary>
        /// Получает или задаёт цвет частицы, определённый непосредственно пользователем.
        /// </summary>
        /// <value>
        /// Цвет частицы, определённый непосредственно пользователем.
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
                // Stored as the colour's string form and parsed back by TryGetColor.
                ApplicationData.Current.LocalSettings.Values["tesla.color"] = value.ToString();
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="TeslaParams"/>.
        /// </summary>
        public TeslaParams()
        {
            // No period exists here, only the colour mode and colour. These defaults must equal
            // ResetDefaults.
            isColorUserDefined = false;
            userColor = Color.FromArgb(255, 192, 224, 255);

            // Fields are passed by ref, so a stored value replaces the default only if the helper
            // assigns it, and nothing is written back.
            var s = ApplicationData.Current.LocalSettings.Values;
            s.TryGetBool("tesla.isColorDefined", ref isColorUserDefined);
            s.TryGetColor("tesla.color", ref userColor);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Through the properties, so the defaults are saved and bindings are notified.
            IsColorUserDefined = false;
            UserColor = Color.FromArgb(255, 192, 224, 255);
        }
    }
}
