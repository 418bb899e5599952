using Obdera.Common;
using Obdera.Common.Extensions;
using System;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
	/// <summary>
	/// Класс предназначен для управление параметрами визуализации Lasers.
	/// </summary>
	public class LasersParams : BindableBase, ILasersBrushParams, IParams
	{
		/// <summary>
		/// Kept separate from the Brush setter so the constructor can load a saved value without
		/// writing it back to settings or raising change notifications.
		/// </summary>
		private LasersBrushType brush;

		/// <summary>
		/// Получает или устанавливает кисть визуализации.
		/// </summary>
		public LasersBrushType Brush
		{
			get { return brush; }
			set
			{
				SetProperty(ref brush, value);
				var settings = ApplicationData.Current.LocalSettings.Values;
				// Stored as an int because local settings accept only simple types; the
				// constructor casts it back to LasersBrushType.
				settings["lasers.brush"] = (int)value;
			}
		}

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
				// Stored as total seconds (a double); for example, 5 seconds is saved as 5.0 and
				// rebuilt with TimeSpan.FromSeconds on load.
				settings["lasers.changeColorPeriod"] = value.TotalSeconds;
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
				// Color.ToString() yields a text form; TryGetColor is expected to parse that same
				// form back on load.
				settings["lasers.color"] = value.ToString();
			}
		}

		/// <summary>
		/// Конструктор. Читает сохраненные значения параметров, при необходимости устанавливает значения по умолчанию.
		/// </summary>
		public LasersParams()
		{
			// Defaults are assigned first so that any key missing from settings leaves a usable
			// value.
			brush = LasersBrushType.Single;
			changeColorPeriod = TimeSpan.FromSeconds(5.0);
			userColor = Color.FromArgb(255, 50, 200, 255);

			var settings = ApplicationData.Current.LocalSettings.Values;
			if (settings.ContainsKey("lasers.brush"))
			{
				// InvariantCulture keeps the conversion independent of the phone's locale.
				brush = (LasersBrushType)Convert.ToInt32(settings["lasers.brush"], System.Globalization.CultureInfo.InvariantCulture);
			}
			if (settings.ContainsKey("lasers.changeColorPeriod"))
			{
				changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["lasers.changeColorPeriod"], System.Globalization.CultureInfo.InvariantCulture));
			}
			// Leaves userColor at its default when the key is absent.
			settings.TryGetColor("lasers.color", ref userColor);
		}

		/// <summary>
		/// Устанавливает значения параметров по умолчанию.
		/// </summary>
		public void ResetDefaults()
		{
			// Goes through the properties, not the fields, so each default is both saved and
			// announced to bindings.
			Brush = LasersBrushType.Single;
			ChangeColorPeriod = TimeSpan.FromSeconds(5.0);
			UserColor = Color.FromArgb(255, 50, 200, 255);
		}
	}
}
