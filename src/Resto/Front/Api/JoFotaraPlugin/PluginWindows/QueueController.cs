using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Resto.Front.Api.JoFotaraPlugin.Sql;

namespace Resto.Front.Api.JoFotaraPlugin.PluginWindows;

/// <summary>
/// View model of QueueView: the stored orders JoFotara has not accepted yet, and their upload.
/// </summary>
public class QueueController : ObservableObject
{
    private readonly QueueMvcProperties _properties;
    private List<QueueElement> _elementsToAccept;
    private bool _processingBlock;
    private string _message;
    private string _acceptMessage;
    private string _rejectMessage;

    public QueueController(QueueMvcProperties properties)
    {
        _properties = properties;
        StartUploadCommand = new AsyncRelayCommand(() => Task.Run(Upload));
        CancelCommand = new RelayCommand(() => CloseRequest?.Invoke(this, EventArgs.Empty));
        Refresh();
    }

    public event EventHandler CloseRequest;

    public string Header => _properties.HeaderText;

    public bool ProcessingBlock
    {
        get => _processingBlock;
        private set => SetProperty(ref _processingBlock, value);
    }

    public List<QueueElement> ElementsToAccept
    {
        get => _elementsToAccept;
        set => SetProperty(ref _elementsToAccept, value);
    }

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public string AcceptMessage
    {
        get => _acceptMessage;
        private set => SetProperty(ref _acceptMessage, value);
    }

    public string RejectMessage
    {
        get => _rejectMessage;
        private set => SetProperty(ref _rejectMessage, value);
    }

    public IAsyncRelayCommand StartUploadCommand { get; }

    public IRelayCommand CancelCommand { get; }

    private void Refresh() =>
        ElementsToAccept = _properties.Context.GetNotFinishedOrders().OrderBy(x => x.Id).Select(x => new QueueElement(x)).ToList();

    /// <summary>
    /// Sends the listed orders as the background resend does, oldest first and without customer
    /// data; a refused or failed order is counted and stays listed.
    /// </summary>
    private void Upload()
    {
        int accepted = 0;
        int rejected = 0;
        ProcessingBlock = true;
        try
        {
            foreach (QueueElement element in ElementsToAccept)
            {
                try
                {
                    PluginHelpers.SendStoredOrder(element.Order, _properties.Uploader, _properties.Context);
                    accepted++;
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("QueueController :: " + e.Message);
                    rejected++;
                }
            }

            Refresh();
        }
        finally
        {
            ProcessingBlock = false;
        }

        Message = $"Sent: {accepted + rejected}";
        AcceptMessage = $"Accepted: {accepted}";
        RejectMessage = $"Rejected: {rejected}";
    }
}

/// <summary>
/// One row of the queue: a stored order not yet accepted.
/// </summary>
public class QueueElement
{
    internal QueueElement(Orders order) => Order = order;

    internal Orders Order { get; }

    public string State => Order.Completed1 ? "Sent" : "Not sent";

    public DateTime? SendDate => Order.DateTime;

    public Guid Uuid => Order.OrderId;

    /// <summary>
    /// The UBL InvoiceTypeCode the order goes out with: 381 for a return, 388 otherwise.
    /// </summary>
    public string InvoiceTypeCode => Order.IsRefund ? "381" : "388";
}
