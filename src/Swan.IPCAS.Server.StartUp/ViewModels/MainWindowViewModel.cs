/*
 * Exposes App.Version for binding; the value is recomputed from the assembly on every get.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

#nullable disable

namespace Swan.IPCAS.Server.StartUp.ViewModels
{
    public class MainWindowViewModel : ObservableObject
    {
        public string Version
        {
            get => App.Version;
        }
    }
}
