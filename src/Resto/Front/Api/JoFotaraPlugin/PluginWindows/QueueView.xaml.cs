using System.Windows;
using Resto.Front.Api.JoFotaraPlugin.Services.Uploader;
using Resto.Front.Api.JoFotaraPlugin.Sql;

namespace Resto.Front.Api.JoFotaraPlugin.PluginWindows;

/// <summary>
/// Interaction logic for QueueView.xaml
/// </summary>
public partial class QueueView : Window
{
    /// <summary>
    /// Until AddExternalProperties runs, DataContext is unset, so the Header, grid and command
    /// bindings show nothing.
    /// </summary>
    public QueueView()
    {
        InitializeComponent();
    }

    QueueController _viewModel;
        
    /// <summary>
    /// Builds the view model from args and binds it to the window.
    /// </summary>
    public void AddExternalProperties(QueueMvcProperties args)
    {
        _viewModel = new QueueController(args);
        DataContext = _viewModel;

        // The window closes only when the view model raises CloseRequest.
        _viewModel.CloseRequest += (sender, e) => Close();
    }
}

/// <summary>
/// Инициализационные свойства, передаваемое в окно.
/// </summary>
public class QueueMvcProperties
{
    /// <summary>
    /// Контекст с очередью, в которой располагаются транзакции.
    /// </summary>
    public JofotaraContext Context { get; set; }

    /// <summary>
    /// Верхняя надпись.
    /// </summary>
    public string HeaderText { get; set; }
    public IUploader Uploader { get; set; }
    public bool Debug { get; set; }
}
