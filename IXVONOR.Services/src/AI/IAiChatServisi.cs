/*
 * Contract for sending chat messages to a model under given settings, either whole or streamed
 * fragment by fragment through a callback, plus a connection test.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IXVONOR.Services.AI
{
    public interface IAiChatServisi
    {
        Task<AiCevap> MesajGonderAsync(List<AiMesajDto> mesajlar, AiModelAyar ayar,
            CancellationToken cancellationToken = default);

        Task<AiCevap> MesajGonderStreamAsync(List<AiMesajDto> mesajlar, AiModelAyar ayar,
            Action<string> onToken, CancellationToken cancellationToken = default);

        Task<(bool basarili, string mesaj)> BaglantiTestAsync(AiModelAyar ayar);
    }
}
