/*
 * Shows one water intake record chosen by a Shell query and lets the user delete it. Shell sets
 * IntakeId, whose setter loads the record through WaterIntakeService and raises change
 * notifications so bindings on the page itself refresh; an unknown id navigates back. Deleting
 * asks for confirmation, removes the record by the same parsed id, and goes back on success.
 */
using HydroPal.Models;
using HydroPal.Services;
using Microsoft.Maui.Controls;
using System;

namespace HydroPal.Views
{
    [QueryProperty(nameof(IntakeId), nameof(IntakeId))]
    public partial class WaterIntakeDetailPage : ContentPage
    {
        private readonly WaterIntakeService _waterIntakeService;
        private string _intakeId;

        public string IntakeId
        {
            get => _intakeId;
            set
            {
                _intakeId = value;
                // Loading runs as soon as Shell assigns the query value.
                LoadWaterIntake();
            }
        }

        public WaterIntake WaterIntake { get; private set; }
        /// <summary>
        /// False when no record is loaded or its note is null or empty.
        /// </summary>
        public bool HasNote => !string.IsNullOrEmpty(WaterIntake?.Note);

        public WaterIntakeDetailPage(WaterIntakeService waterIntakeService)
        {
            InitializeComponent();
            _waterIntakeService = waterIntakeService;
            BindingContext = this;
        }

        private void LoadWaterIntake()
        {
            // A value that isn't a Guid leaves the page without a record and without navigating.
            if (Guid.TryParse(_intakeId, out Guid id))
            {
                WaterIntake = _waterIntakeService.GetWaterIntakeById(id);
                if (WaterIntake == null)
                {
                    Shell.Current.GoToAsync("..");
                    return;
                }
                OnPropertyChanged(nameof(WaterIntake));
                OnPropertyChanged(nameof(HasNote));
            }
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Confirm Delete", "Are you sure you want to delete this water intake record?", "Delete", "Cancel"))
            {
                if (Guid.TryParse(_intakeId, out Guid id))
                {
                    bool success = _waterIntakeService.DeleteWaterIntake(id);
                    if (success)
                    {
                        await DisplayAlert("Success", "Water intake record deleted", "OK");
                        await Shell.Current.GoToAsync("..");
                    }
                    else
                    {
                        await DisplayAlert("Error", "Failed to delete record", "OK");
                    }
                }
            }
        }
    }
}
