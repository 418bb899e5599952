using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Storage;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
    /// <summary>
    /// Параметры для обеспечения передачи графических эффектов в графическое окружение и хранения информации о состоянии.
    /// </summary>
    public class TomogramParams : BindableBase, IParams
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
                // Stored as a string and restored by TryGetColor under the same key.
                ApplicationData.Current.LocalSettings.Values["tomogram.c1"] = value.ToString();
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
                // Each gradient colour has its own key and is restored independently.
                ApplicationData.Current.LocalSettings.Values["tomogram.c2"] = value.ToString();
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="TomogramParams"/>.
        /// </summary>
        public TomogramParams()
        {
            // These defaults remain for any missing key and must equal the ResetDefaults values.
            color1 = Color.FromArgb(255, 230, 192, 077);
            color2 = Color.FromArgb(255, 026, 077, 230);

            // Fields are passed by ref, so loading writes no settings and raises no notifications.
            var s = ApplicationData.Current.LocalSettings.Values;
            s.TryGetColor("tomogram.c1", ref color1);
            s.TryGetColor("tomogram.c2", ref color2);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Through the properties, the defaults are both saved and pushed to bindings.
            Color1 = Color.FromArgb(255, 230, 192, 077);
            Color2 = Color.FromArgb(255, 026, 077, 230);
        }
    }
}
