using Obdera.Common;
using Obdera.Common.Extensions;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI;

namespace Obdera.Models.Visualizations
{
	/// <summary>
	/// Класс предназначен для управление параметрами визуализации Swirl.
	/// </summary>
	public class SwirlParams : BindableBase, IParams
	{
		private bool isColorUserDefined;

		/// <summary>
		/// Используется ли определенный пользователем цвет?
		/// </summary>
		public bool IsColorUserDefined
		{
			get { return isColorUserDefined; }
			set
			{
				// The value is written to settings even when SetProperty finds it unchanged.
				SetProperty(ref isColorUserDefined, value);
				var settings = ApplicationData.Current.LocalSettings.Values;
				settings["swirl.isColorDefined"] = value;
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
				// Saved as text; the key differs from the one used by the lasers style, so the two
				// colours stay independent.
				settings["swirl.color"] = value.ToString();
			}
		}

		/// <summary>
		/// Конструктор. Читает сохраненные значения параметров, при необходимости устанавливает значения по умолчанию.
		/// </summary>
		public SwirlParams()
		{
			// These defaults must match ResetDefaults, or a fresh install and a reset would
			// differ.
			isColorUserDefined = false;
			userColor = Colors.Yellow;

			var settings = ApplicationData.Current.LocalSettings.Values;
			// Leaves the field at its default when the key is missing.
			settings.TryGetBool("swirl.isColorDefined", ref isColorUserDefined);
			settings.TryGetColor("swirl.color", ref userColor);
		}

		/// <summary>
		/// Устанавливает значения параметров по умолчанию.
		/// </summary>
		public void ResetDefaults()
		{
			// The setters persist each value, so after a reset the stored settings hold the
			// defaults too.
			IsColorUserDefined = false;
			UserColor = Colors.Yellow;
		}
	}
}
