using global::System;
using global::System.CodeDom.Compiler;
using global::System.ComponentModel;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;

namespace CommunityToolkit.Mvvm.ComponentModel.__Internals
{
    /// <summary>
    /// A container for all known <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> values.
    /// </summary>
    [GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.2.0.0")]
    [DebuggerNonUserCode]
    [ExcludeFromCodeCoverage]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [global::System.Obsolete("This type is not intended to be used directly by user code")]
    internal static class __KnownINotifyPropertyChangingArgs
    {
        /// <summary>
        /// The <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> instance for <see cref="global::Resto.Front.Api.JoFotaraPlugin.ViewModels.MainWindowViewModel.Orders"/>.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [global::System.Obsolete("This field is not intended to be referenced directly by user code")]
        public static readonly PropertyChangingEventArgs Orders = new PropertyChangingEventArgs("Orders");

        /// <summary>
        /// The <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> instance for <see cref="global::Resto.Front.Api.JoFotaraPlugin.ViewModels.MainWindowViewModel.HeaderText"/>.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [global::System.Obsolete("This field is not intended to be referenced directly by user code")]
        public static readonly PropertyChangingEventArgs HeaderText = new PropertyChangingEventArgs("HeaderText");

        /// <summary>
        /// The <see cref="global::System.ComponentModel.PropertyChangingEventArgs"/> instance for <see cref="global::Resto.Front.Api.JoFotaraPlugin.ViewModels.MainWindowViewModel.BtnSendIsEnabled"/>.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [global::System.Obsolete("This field is not intended to be referenced directly by user code")]
        public static readonly PropertyChangingEventArgs BtnSendIsEnabled = new PropertyChangingEventArgs("BtnSendIsEnabled");
    }
}
