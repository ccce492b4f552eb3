using GarraRia.Core.Models;
using GarraRia.Views;

namespace GarraRia.Infrastructure
{
    public static class Flows
    {
        /// <summary>Takes an order to the payment screen. Opens from the database when the caller
        /// only has an id; callers that have the order should pass it instead.</summary>
        public static void Pay(string orderId)
        {
            Pay(orderId, null);
        }

        public static void Pay(Order loaded)
        {
            Pay(loaded.Id, loaded);
        }

        private static void Pay(string orderId, Order loaded)
        {
            var main = MainWindow.Current;
            if (main == null)
            {
                return;
            }

            var order = loaded ?? AppHost.Services.Orders.Get(orderId);
            if (order == null)
            {
                Toast.Error(Loc.T("Error.OrderNotFound"));
                return;
            }

            if (order.Paid || !order.IsOpen)
            {
                Toast.Warning(Loc.T("Error.OrderClosed"));
                main.ReloadCurrentPage();
                return;
            }

            main.ShowFullScreen(new PaymentView(order, main.CloseFullScreen));
        }
    }
}
