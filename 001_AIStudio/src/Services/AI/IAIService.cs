/*
 * Chat contract for AI back ends: one call returns the full reply, the other hands streamed pieces
 * to a callback.
 */
using System;
using System.Threading.Tasks;
using AIStudio.Models;
using AIStudio.Models.AI;

namespace AIStudio.Services.AI
{
    public interface IAIService
{
        Task<string> ChatAsync(ChatRequest request, System.Threading.CancellationToken cancellationToken = default);
    Task StreamChatAsync(ChatRequest request, Action<string> onChunk, System.Threading.CancellationToken cancellationToken = default);
}
}
