/*
 * Backs the new-item form. Save is enabled only when both fields hold text. Saving stores an Item
 * with a fresh Guid Id in DataStore and then returns to the previous page.
 */
using System;

using ImageConvert.Models;
using Xamarin.Forms;

namespace ImageConvert.ViewModels
{
    public class NewItemViewModel : BaseViewModel
    {
       
        private string text;
        private string description;

        public NewItemViewModel()
        {
            SaveCommand = new Command(OnSave, ValidateSave);
            CancelCommand = new Command(OnCancel);
            // Any property change, including Text and Description, re-queries CanExecute so the
            // Save button follows the validation.
            this.PropertyChanged +=
                (_, __) => SaveCommand.ChangeCanExecute();
        }

        private bool ValidateSave()
        {
            // Whitespace-only input counts as empty, so a Text of "  " keeps Save disabled even
            // when Description is filled.
            return !String.IsNullOrWhiteSpace(text)
                && !String.IsNullOrWhiteSpace(description); 
        }

        public string Text
        {
            get => text;
            set => SetProperty(ref text, value);
        }

        public string Description
        {
            get => description;
            set => SetProperty(ref description, value);
        }

        public Command SaveCommand { get; }
        public Command CancelCommand { get; }

        private async void OnCancel()
        {
            // This will pop the current page off the navigation stack
            await Shell.Current.GoToAsync("..");
        }

        private async void OnSave()
        {
            Item newItem = new Item()
            {
                Id = Guid.NewGuid().ToString(),
                Text = Text,
                Description = Description
            };

            // The page is popped only after the store call finishes.
            await DataStore.AddItemAsync(newItem);

            // This will pop the current page off the navigation stack
            await Shell.Current.GoToAsync("..");
        }
    }
}
