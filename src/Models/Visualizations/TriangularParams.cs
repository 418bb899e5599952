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
	/// Класс предназначен для управление параметрами визуализации Triangular.
	/// </summary>
	public class TriangularParams : BindableBase, IParams
	{
		/// <summary>
		/// Fields are set directly in the constructor to avoid saving loaded values back to
		/// settings.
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
				// Saved as a double of total seconds; for example, 30 seconds is stored as 30.0.
				settings["triangular.changeColorPeriod"] = value.TotalSeconds;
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
				settings["triangular.isColorDefined"] = value;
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
				// The colour is saved as text and read back by TryGetColor in the constructor.
				settings["triangular.color"] = value.ToString();
			}
		}

		private bool trianglesEnabled;

		/// <summary>
		/// Отображать квадратики произведения частот или треугольники?
		/// </summary>
		public bool TrianglesEnabled
		{
			get { return trianglesEnabled; }
			set
			{
				SetProperty(ref trianglesEnabled, value);
				var settings = ApplicationData.Current.LocalSettings.Values;
				// Key "triangular.tri" must match the one read in the constructor, or the choice
				// is lost on restart.
				settings["triangular.tri"] = value;
			}
		}

		/// <summary>
		/// Конструктор. Читает сохраненные значения параметров, при необходимости устанавливает значения по умолчанию.
		/// </summary>
		public TriangularParams()
		{
			// These defaults must stay in step with ResetDefaults.
			changeColorPeriod = TimeSpan.FromSeconds(30.0);
			isColorUserDefined = false;
			// The default colour is a semi-transparent grey: alpha 0xa0 (160 of 255), RGB
			// 128,128,128.
			userColor = Color.FromArgb(0xa0, 128, 128, 128);
			trianglesEnabled = true;

			var settings = ApplicationData.Current.LocalSettings.Values;
			if (settings.ContainsKey("triangular.changeColorPeriod"))
			{
				// Only the period is read with ContainsKey and Convert, because it is stored as a
				// double of seconds.
				changeColorPeriod = TimeSpan.FromSeconds(Convert.ToDouble(settings["triangular.changeColorPeriod"], CultureInfo.InvariantCulture));
			}
			// Each TryGet call leaves its default in place when its key is absent.
			settings.TryGetBool("triangular.isColorDefined", ref isColorUserDefined);
			settings.TryGetColor("triangular.color", ref userColor);
			settings.TryGetBool("triangular.tri", ref trianglesEnabled);
		}

		/// <summary>
		/// Устанавливает значения параметров по умолчанию.
		/// </summary>
		public void ResetDefaults()
		{
			// Assigning through the properties saves each default and notifies bindings.
			ChangeColorPeriod = TimeSpan.FromSeconds(30.0);
			IsColorUserDefined = false;
			UserColor = Color.FromArgb(0xa0, 128, 128, 128);
			TrianglesEnabled = true;
		}
	}
}
