/*
 * Provides the shared INotifyPropertyChanged plumbing for the view models. SetProperty stores a
 * value and raises PropertyChanged only when the value really changed. IsBusy and Title are the
 * common bindable properties, and DataStore resolves its service from DependencyService on every
 * access.
 */
using ImageConvert.Models;
using ImageConvert.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace ImageConvert.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private string title = string.Empty;
        bool isBusy = false;
        public IDataStore<Item> DataStore => DependencyService.Get<IDataStore<Item>>();
        public bool IsBusy
        {
            get { return isBusy; }
            set { SetProperty(ref isBusy, value); }
        }

        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        /// <summary>
        /// Returns false and raises nothing when the values are equal, so setting IsBusy to true
        /// twice notifies once. On a change, onChanged runs before PropertyChanged, and
        /// CallerMemberName fills in the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName]string propertyName = "",
            Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Copying the delegate to a local means the null check and the invoke see the same
            // handler list.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
