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
    public class TunnelParams : BindableBase, IParams
    {
        /// <summary>
        /// <c>true</c>, если ожидается, что эффект туннеля должен выполнять движение "в обратную сторону"; <c>false</c>, если
        /// эффект движется "прямо".
        /// </summary>
        private bool backwardMoving;

        /// <summary>
        /// <c>true</c>, если ожидается, что эффект туннеля должен выполнять использование в качестве основного цвета
        /// цвет, отличный от пользовательского, выбранного по умолчанию; <c>false</c>, если эффект туннеля
        /// также будет использовать пользовательский цвет.
        /// </summary>
        private bool isCustomLampColor;

        /// <summary>
        /// Цвет <see cref="Obdera.Models.Visualizations.TunnelVisualization"/>, определённый непосред-ственно пользователем.
        /// </summary>
        private Color lampColor;

        /// <summary>
        /// <c>true</c>, если ожидается, что эффект туннеля должен выполнять окрашивание своих стенок в цвет, отличный
        /// от пользовательского, выбранного по умолчанию; <c>false</c>, если цвет стенок эффекта туннеля
        /// также будет определятся пользователем.
        /// </summary>
        private bool isCustomTunnelColor;

        /// <summary>
        /// Цвет стенок эффекта <see cref="Obdera.Models.Visualizations.TunnelVisualization"/>, определённый
        /// непосредст-венно пользователем.
        /// </summary>
        private Color tunnelColor;

        /// <summary>
        /// Период изменения цвета в случае отказа пользователя от фиксированного цвета лампы <see cref="Obdera.Models.Visualizations.TunnelVisualization"/>,
        /// а также в случае отказа пользователя от фиксированного прочего цвета.
        /// </summary>
        private TimeSpan changeTunnelColorPeriod;

        /// <summary>
        /// Получает или задаёт значение, определяющее перемещается ли эффект туннеля "обратно" или "вперёд".
        /// </summary>
        /// <value>
        /// <c>true</c>, если ожидается, что эффект туннеля должен выполнять движение "в обратную сторону"; <c>false</c>, если
        /// эффект движется "прямо".
        /// </value>
        public bool BackwardMoving
        {
            get
            {
                return backwardMoving;
            }
            set
            {
                SetProperty<bool>(ref backwardMoving, value, "BackwardMoving");
                // Each tunnel option has its own key, read back under the same name in the
                // constructor.
                ApplicationData.Current.LocalSettings.Values["tunnel.backward"] = value;
            }
        }

        /// <summary>
        /// Получает или задаёт значение, определяющее следует ли режим настройки определённого пользователем цвета.
        /// </summary>
        /// <value>
        /// <c>true</c>, если ожидается, что эффект туннеля должен выполнять использование в качестве основного цвета
        /// цвет, отличный от пользовательского, выбранного по умолчанию; <c>false</c>, если эффект туннеля
        /// также будет использовать пользовательский цвет.
        /// </value>
        public bool IsCustomLampColor
        {
            get
            {
                return isCustomLampColor;
            }
            set
            {
                SetProperty<bool>(ref isCustomLampColor, value, "IsCustomLampColor");
                // The lamp flag and the wall flag use separate keys, so they are saved and
                // restored independently.
                ApplicationData.Current.LocalSettings.Values["tunnel.cstmlc"] = value;
            }
        }

        /// <summary>
        /// Получает или задаёт цвет <see cref="Obdera.Models.Visualizations.TunnelVisualization"/>, определённый непосредственно
        /// пользователем.
        /// </summary>
        /// <value>
        /// Цвет <see cref="Obdera.Models.Visualizations.TunnelVisualization"/>, определённый непосредственно пользователем.
        /// </value>
        public Color LampColor
        {
            get
            {
                return lampColor;
            }
            set
            {
                SetProperty<Color>(ref lampColor, value, "LampColor");
                // Stored as the colour's string form and restored with TryGetColor.
                ApplicationData.Current.LocalSettings.Values["tunnel.lc"] = value.ToString();
            }
        }

        /// <summary>
        /// Получает или задаёт значение, определяющее режим настройки определённого пользователем цвета стенок.
        /// </summary>
        /// <value>
        /// <c>true</c>, если ожидается, что эффект туннеля должен выполнять окрашивание своих стенок в цвет, отличный от
        /// пользовательского, выбранного по умолчанию; <c>false</c>, если цвет стенок эффекта туннеля также будет
        /// определятся пользователем.
        /// </value>
        public bool IsCustomTunnelColor
        {
            get
            {
                return isCustomTunnelColor;
            }
            set
            {
                SetProperty<bool>(ref isCustomTunnelColor, value, "IsCustomTunnelColor");
                // Must match the key the constructor reads for the wall-colour flag.
                ApplicationData.Current.LocalSettings.Values["tunnel.cstmtc"] = value;
            }
        }

        /// <summary>
        /// Получает или задаёт цвет стенок эффекта <see cref="Obdera.Models.Visualizations.TunnelVisualization"/>, определённый
        /// непосредст-венно пользователем.
        /// </summary>
        /// <value>
        /// Цвет стенок эффекта <see cref="Obdera.Models.Visualizations.TunnelVisualization"/>, определённый непосредственно
        /// пользователем.
        /// </value>
        public Color TunnelColor
        {
            get
            {
                return tunnelColor;
            }
            set
            {
                SetProperty<Color>(ref tunnelColor, value, "TunnelColor");
                // Saved as a string under the key read back by TryGetColor.
                ApplicationData.Current.LocalSettings.Values["tunnel.tc"] = value.ToString();
            }
        }

        /// <summary>
        /// Получает или задаёт период изменения цвета в случае отказа пользователя от фиксированного цвета лампы
        /// <see cref="Obdera.Models.Visualizations.TunnelVisualization"/>, а также в случае отказа пользователя от
        /// фиксированного прочего цвета.
        /// </summary>
        /// <value>
        /// Период изменения цвета в случае отказа пользователя от фиксированного цвета лампы
        /// <see cref="Obdera.Models.Visualizations.TunnelVisualization"/>, а также в случае отказа пользователя от
        /// фиксированного прочего цвета.
        /// </value>
        public TimeSpan ChangeTunnelColorPeriod
        {
            get
            {
                return changeTunnelColorPeriod;
            }
            set
            {
                SetProperty<TimeSpan>(ref changeTunnelColorPeriod, value, "ChangeTunnelColorPeriod");
                // Stored as TotalSeconds. The 5 s default is stored as 5.0 and read back with
                // FromSeconds.
                ApplicationData.Current.LocalSettings.Values["tunnel.tcperiod"] = value.TotalSeconds;
            }
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="Obdera.Models.Visualizations.TunnelParams"/>.
        /// </summary>
        public TunnelParams()
        {
            // Every field gets its default before storage is read, so each missing key leaves its
            // own default in place. The values must equal those in ResetDefaults.
            backwardMoving = false;
            isCustomLampColor = false;
            lampColor = Colors.White;
            changeTunnelColorPeriod = TimeSpan.FromSeconds(5);
            isCustomTunnelColor = false;
            tunnelColor = Colors.White;

            // Loading assigns fields directly, so construction writes nothing to local settings
            // and raises no property-change notifications.
            var s = ApplicationData.Current.LocalSettings.Values;
            s.TryGetBool("tunnel.backward", ref backwardMoving);
            s.TryGetBool("tunnel.cstmlc", ref isCustomLampColor);
            s.TryGetColor("tunnel.lc", ref lampColor);
            // Unlike the flags and colours, the period is read with an explicit key check and an
            // invariant-culture conversion, matching the double the setter stores.
            if (s.ContainsKey("tunnel.tcperiod")) changeTunnelColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(s["tunnel.tcperiod"], CultureInfo.InvariantCulture));
            s.TryGetBool("tunnel.cstmtc", ref isCustomTunnelColor);
            s.TryGetColor("tunnel.tc", ref tunnelColor);
        }

        /// <summary>
        /// Замещает значения пользовательских параметров на значения по умолчанию.
        /// </summary>
        public void ResetDefaults()
        {
            // Each default is set through its property, so all six values are persisted and bound
            // views refresh.
            BackwardMoving = false;
            IsCustomLampColor = false;
            LampColor = Colors.White;
            ChangeTunnelColorPeriod = TimeSpan.FromSeconds(5);
            IsCustomTunnelColor = false;
            TunnelColor = Colors.White;
        }
    }
}
