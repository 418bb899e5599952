using Obdera.Common;
using Obdera.Common.Extensions;
using System;
using System.Globalization;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
	/// <summary>
	/// Класс предназначен для управление параметрами визуализации Wave.
	/// </summary>
	public class WaveParams : BindableBase, IParams
	{
		/// <summary>
		/// The constructor writes this field directly, so loading does not trigger a save.
		/// </summary>
		private TimeSpan changeColorPeriod;

		/// <summary>
		/// Граничный период времени смены цвета.
		/// </summary>
		public TimeSpan ChangeColorPeriod
		{
			get { return changeColorPeriod; }
			set
			{
				SetProperty(ref changeColorPeriod, value);
				var settings = ApplicationData.Current.LocalSettings.Values;
				// Stored as total seconds, so fractional periods survive; for example, 30 seconds
				// is saved as 30.0.
				settings["wave.changeColorPeriod"] = value.TotalSeconds;
			}
		}

		private bool isColorUserDefined;

		/// <summary>
		/// Используется ли определенный пользователем цвет?
		/// </summary>
		public bool IsColorUserDefined
		{
			get { return isColorUserDefined; }
			set
			{
				SetProperty(ref isColorUserDefined, value);
				var settings = ApplicationData.Current.LocalSettings.Values;
				settings["wave.isColorDefined"] = value;
			}
		}

// ReSharper disable once InconsistentNaming
		private Color userColor;

		/// <summary>
		/// получает или устанавливает цвет определяемый пользователем
		/// </summary>
		public Color UserColor
		{
			get { return userColor; }
			set
			{
				SetProperty(ref userColor, value);
				var settings = ApplicationData.Current.LocalSettings.Values;
				// The "wave." prefix keeps this colour apart from the other styles' colour keys.
				settings["wave.color"] = value.ToString();
			}
		}

		private bool isMirrored;

		/// <summary>
		/// Отображать зеркальное отражение?
		/// </summary>
		public bool IsMirrored
		{
			get { return isMirrored; }
			set
			{
				SetProperty(ref isMirrored, value);
				var settings = ApplicationData.Current.LocalSettings.Values;
				// Key "wave.mirror" must match the one read in the constructor.
				settings["wave.mirror"] = value;
			}
		}

		private bool glowEnabled;

		/// <summary>
		/// Используется ли подсветка эффектом "свечение"?
		/// </summary>
		public bool GlowEnabled
		{
			get { return glowEnabled; }
			set
			{
				SetProperty(ref glowEnabled, value);
				var settings = ApplicationData.Current.LocalSettings.Values;
				settings["wave.glow"] = value;
			}
		}

		/// <summary>
		/// Конструктор. Читает сохраненные значения параметров, при необходимости устанавливает значения по умолчанию.
		/// </summary>
		public WaveParams()
		{
			// Glow defaults to on and mirroring to off; ResetDefaults repeats these same values.
			changeColorPeriod = TimeSpan.FromSeconds(30.0);
			isColorUserDefined = false;
			userColor = Colors.White;
			isMirrored = false;
			glowEnabled = true;

			var settings = ApplicationData.Current.LocalSettings.Values;
			if (settings.ContainsKey("wave.changeColorPeriod"))
			{
				// InvariantCulture keeps the conversion independent of the device locale.
				changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["wave.changeColorPeriod"], CultureInfo.InvariantCulture));
			}
			// Any missing key leaves the default assigned above.
			settings.TryGetBool("wave.isColorDefined", ref isColorUserDefined);
			settings.TryGetColor("wave.color", ref userColor);
			settings.TryGetBool("wave.mirror", ref isMirrored);
			settings.TryGetBool("wave.glow", ref glowEnabled);
		}

		/// <summary>
		/// Устанавливает значения параметров по умолчанию.
		/// </summary>
		public void ResetDefaults()
		{
			// Each setter saves its value, so a reset also overwrites the stored settings.
			ChangeColorPeriod = TimeSpan.FromSeconds(30.0);
			IsColorUserDefined = false;
			UserColor = Colors.White;
			IsMirrored = false;
			GlowEnabled = true;
		}
	}
}
