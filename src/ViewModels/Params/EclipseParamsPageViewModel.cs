/*
 * Drives the eclipse settings page, where seven edge colors are edited one at a time through a
 * slot number and a bound color. SelectedColorNumber and SelectedColor stay in step: picking a
 * number loads that slot's color, and setting the color writes it into Settings.EdgeColors and
 * saves the array. The commands reset defaults, copy the current color to every slot, or start a
 * logo image pick whose result comes back through app continuation.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Windows.UI;
using Obdera.Common;
using Obdera.Models.Visualizations;

namespace Obdera.ViewModels.Params
{
    public class EclipseParamsPageViewModel : BindableBase
    {
        /// <summary>
        /// One-based slot number from 1 to 7, matching ColorNumbers.
        /// </summary>
        private int selectedColorNumber;
        private Color selectedColor;

        public ICommand BackCommand { get; set; }
        public ICommand ResetDefaultsCommand { get; set; }
        public ICommand ChooseLogoCommand { get; set; }
        public ICommand CloneColorCommand { get; }
        public EclipseParams Settings { get; set; }
        public IEnumerable<int> ColorNumbers { get; }
        public IEnumerable<EclipseEdgeType> EdgeTypes { get; }

        public int SelectedColorNumber
        {
            get { return this.selectedColorNumber; }
            set
            {
                SetProperty(ref this.selectedColorNumber, value);
                // The index is the number minus one, so slot 3 reads EdgeColors[2]. Going through
                // the SelectedColor setter also writes that color back and saves, so every slot
                // switch triggers a save.
                this.SelectedColor = this.Settings.EdgeColors[this.selectedColorNumber - 1];
            }
        }

        public Color SelectedColor
        {
            get { return this.selectedColor; }
            set
            {
                SetProperty(ref this.selectedColor, value);
                this.Settings.EdgeColors[this.SelectedColorNumber - 1] = value;
                this.Settings.SaveEdgeColors();
            }
        }

        public EclipseParamsPageViewModel()
        {
            this.BackCommand = new RelayCommand(Back);
            this.ResetDefaultsCommand = new RelayCommand(ResetDefaults);
            this.ChooseLogoCommand = new RelayCommand(ChooseLogo);
            this.CloneColorCommand = new RelayCommand(CloneColor);

            this.Settings = new EclipseParams();
            this.ColorNumbers = new[] {1, 2, 3, 4, 5, 6, 7};

            // The backing fields are set directly so that construction neither raises change
            // notifications nor saves the colors.
            this.selectedColorNumber = 1;
            this.selectedColor = this.Settings.EdgeColors[this.selectedColorNumber - 1];

            this.EdgeTypes = new[] {EclipseEdgeType.Wave, EclipseEdgeType.Bars};
        }

        private void Back()
        {
            App.NavigationService.TryGoBack();
        }

        private void ResetDefaults()
        {
            this.Settings.ResetDefaults();
            // Reassigning the slot number reloads SelectedColor from the reset colors, even when
            // slot 1 was already selected.
            this.SelectedColorNumber = 1;
        }

        private void CloneColor()
        {
            for (int i = 0; i < this.Settings.EdgeColors.Length; i++)
            {
                // Uses the backing field, which holds the color currently shown for the selected
                // slot.
                this.Settings.EdgeColors[i] = this.selectedColor;
            }
            this.Settings.SaveEdgeColors();
        }

        private void ChooseLogo()
        {
            var picker = UI.GetImagePicker();
            // The "action" entry tells the continuation handler which setting the picked file
            // belongs to. PickSingleFileAndContinue suspends the app, and the file is delivered on
            // reactivation rather than returned here.
            picker.ContinuationData["action"] = "ChooseEclipseLogo";
            picker.PickSingleFileAndContinue();
        }
    }
}
