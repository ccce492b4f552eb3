using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarraRia.Core.Payments
{
    /// <summary>A card-present payment terminal. The device behind it is an <see cref="GarraRia.Core.Devices.IDevice"/> too.</summary>
    public interface ICardTerminal
    {
        Task<CardChargeResult> ChargeAsync(CardChargeRequest request, IProgress<CardTerminalProgress> progress, CancellationToken cancel);
        Task<CardRefundResult> RefundAsync(CardRefundRequest request, CancellationToken cancel);
        /// <summary>Checks the connection; returns a short description, or throws with the reason.</summary>
        Task<string> TestAsync(string currency, CancellationToken cancel);
    }
}
