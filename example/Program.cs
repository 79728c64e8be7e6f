// The till's part: sets up the in-process till, creates the plug-in the way the till does, and for
// each cheque file opens its order, enters the payment screen and prints the receipt. Then it keeps
// the till open until standard input ends, so the plug-in's resend timer can run.
//
// mono Example.exe [--data FOLDER] [--click BUTTON] cheque.json ...
//   --data FOLDER   the till's data storage folder (default: data)
//   --click BUTTON  click that payment-screen button before the next receipt prints
using System;
using System.IO;
using System.Linq;
using InProcessTill;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.JoFotaraPlugin;

internal static class Program
{
    private static void Main(string[] args)
    {
        var dataFolder = "data";
        if (args.Length > 1 && args[0] == "--data")
        {
            dataFolder = args[1];
            args = args.Skip(2).ToArray();
        }

        var till = new Till(dataFolder);
        var plugin = new JoFotaraPlugin();
        ShowTill(till);
        Console.WriteLine($"Store file: {(File.Exists(Path.Combine(dataFolder, "jofotara_001.sdf")) ? "present" : "missing")}");

        string click = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--click")
            {
                click = args[++i];
                continue;
            }

            // A cheque file is a ChequeTask in JSON; its GuestInfo, when present, is the guest info the order holds.
            var json = JObject.Parse(File.ReadAllText(args[i]));
            var chequeTask = json.ToObject<ChequeTask>();
            var order = till.OpenOrder(chequeTask.OrderId, chequeTask.ResultSum);
            if (json["GuestInfo"] != null)
                order.ExternalData["GuestInfo"] = new ExternalDataItem(json["GuestInfo"].ToString(Formatting.None), true);

            till.EnterPaymentScreen(order);
            if (click != null)
                till.ClickPaymentScreenButton(click, order);
            click = null;
            till.PrintReceipt(chequeTask);
        }

        Console.WriteLine("The till stays open until the input ends (Ctrl+D).");
        while (Console.ReadLine() != null)
        {
        }

        plugin.Dispose();
        ShowTill(till);
    }

    private static void ShowTill(Till till) =>
        Console.WriteLine($"Cheque processors: {till.ChequeTaskProcessors.Count}; plug-ins menu: [{string.Join(", ", till.PluginsMenuButtons.Keys)}]; " +
                          $"payment screen: [{string.Join(", ", till.PaymentScreenButtons.Select(x => x.Caption))}]");
}
