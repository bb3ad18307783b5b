/*
 * Modal window that lists organizations sorted by short title and returns the one the user picks.
 * The constructor wraps the list in the nested ViewModel and makes it the DataContext. Select
 * copies ViewModel.SelectedItem into Organization and closes with DialogResult true; Cancel clears
 * it and closes with false.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using EInvVat.DDApiClient.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EInvVat
{
    /// <summary>
    /// Interaction logic for OrganizationSelector.xaml
    /// </summary>
    public partial class OrganizationSelector : Window
    {
        public OrganizationDto Organization
        {
            get;
            private set;
        }

        public OrganizationSelector(IEnumerable<OrganizationDto> organizations)
        {
            InitializeComponent();

            var viewModel = new ViewModel { Organizations = organizations.OrderBy(o => o.ShortTitle).ToList() };
            this.DataContext = viewModel;
        }

        private void SelectButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            // Organization can still be null here if no row was selected.
            this.Organization = (this.DataContext as ViewModel).SelectedItem;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Organization = null;
        }

        public sealed class ViewModel : INotifyPropertyChanged
        {
			public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged with the calling property's name only when the value actually
            /// changes, so reassigning the same item produces no notification.
            /// </summary>
            private void SetField<X>(ref X field, X value, [CallerMemberName] string propertyName = null)
			{
				if(EqualityComparer<X>.Default.Equals(field, value)) 
				    return;
				
				field = value;
				
				this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
            
			public IEnumerable<OrganizationDto> Organizations { get; set; }

            /// <summary>
            /// Builds a new list on every read; Organizations must be set first, because ToList
            /// throws on null.
            /// </summary>
            public IReadOnlyList<OrganizationDto> Items => this.Organizations.ToList();

            private OrganizationDto selectedItem;

            public OrganizationDto SelectedItem
            {
                get => this.selectedItem;
                set => this.SetField(ref this.selectedItem, value);
            }

            private long? selectedValue;

            public long? SelectedValue
            {
                get => this.selectedValue;
                set => this.SetField(ref this.selectedValue, value);
            }
        }
    }
}
