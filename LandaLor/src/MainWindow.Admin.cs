/*
 * Exposes the layout-settings tab state and the filtered template card list to the window's
 * bindings.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow
{
    public ObservableCollection<LandaLor.Models.TemplateCard> FilteredLibraryTemplateCards
    {
        get => _filteredLibraryTemplateCards;
    }

    private int _selectedLayoutSettingsTab;
    /// <summary>
    /// Values are clamped to 0 to 2, so setting 5 selects tab 2 and -1 selects tab 0. Notifications
    /// fire only on a real change, and switching to tab 2 refreshes the filtered template cards.
    /// </summary>
    public int SelectedLayoutSettingsTab
    {
        get => _selectedLayoutSettingsTab;
        set
        {
            var clamped = Math.Clamp(value, 0, 2);
            if (_selectedLayoutSettingsTab != clamped)
            {
                _selectedLayoutSettingsTab = clamped;
                OnPropertyChanged(nameof(SelectedLayoutSettingsTab));
                OnPropertyChanged(nameof(IsLayoutTab0Selected));
                OnPropertyChanged(nameof(IsLayoutTab1Selected));
                OnPropertyChanged(nameof(IsLayoutTab2Selected));
                OnPropertyChanged(nameof(LayoutTab0Visibility));
                OnPropertyChanged(nameof(LayoutTab1Visibility));
                OnPropertyChanged(nameof(LayoutTab2Visibility));

                if (clamped == 2)
                {
                    RefreshFilteredLibraryTemplateCards();
                }
            }
        }
    }

    public bool IsLayoutTab0Selected => _selectedLayoutSettingsTab == 0;
}
