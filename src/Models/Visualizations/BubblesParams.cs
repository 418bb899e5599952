using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Параметры для обеспечения передачи графических эффектов в графическое окружение и хранения информации о состоянии.
    /// </summary>
    public class BubblesParams : BindableBase, IParams
    {
        /// <summary>
        /// Первый цвет градиента фона эффекта.
        /// </summary>
        private Color color1;

        /// <summary>
        /// Второй цвет градиента фона эффекта.
        /// </summary>
        private Color color2;

        /// <summary>
        /// Получает или задаёт первый цвет градиента фона эффекта.
        /// </summary>
        /// <value>
        /// Первый цвет градиента фона эффекта.
        /// </value>
        public Color Color1
        {
            get
            {
                return color1;
            }
            set
            {
                SetProperty<Color>(ref color1, value, "Color1");
                // Stored as a string and read back with TryGetColor under the same key.
                ApplicationData.Current.LocalSettings.Values["bubbles.c1"] = value.ToString();
            }
        }

        /// <summary>
        /// Получает или задаёт второй цвет градиента фона эффекта.
        /// </summary>
        /// <value>
        /// Второй цвет градиента фона эффекта.
        /// </value>
        public Color Color2
        {
            get
            {
                return color2;
            }
            set
            {
                SetProperty<Color>(ref color2, value, "Color2");
                // Stored under its own key, so the two gradient colours are saved and restored
                // independently.
                ApplicationData.Current.LocalSettings.Values["bubbles.c2"] = value.ToString();
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="BubblesParams"/>.
        /// </summary>
        public BubblesParams()
        {
            // Defaults stay in effect for any colour not found in local settings. They must equal
            // the ResetDefaults values.
            color1 = Color.FromArgb(255, 255, 015, 0);
            color2 = Color.FromArgb(255, 010, 015, 255);

            // The fields are passed by ref, so a stored value replaces the default only when the
            // helper assigns it.
            var s = ApplicationData.Current.LocalSettings.Values;
            s.TryGetColor("bubbles.c1", ref color1);
            s.TryGetColor("bubbles.c2", ref color2);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Uses the properties so the defaults are persisted and bindings are notified.
            Color1 = Color.FromArgb(255, 255, 015, 0);
            Color2 = Color.FromArgb(255, 010, 015, 255);
        }
    }
}
