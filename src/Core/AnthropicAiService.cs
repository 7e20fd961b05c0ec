/*
 * Sends one AiRequest to the Anthropic beta Messages API as a single user message with the
 * request's system text and token limit, and returns the joined text blocks with the input and
 * output token counts. The API key and model are fixed at construction, and a new client is
 * created per call. SDK and network failures are turned into AiException with a message meant for
 * the user, except when the caller cancelled.
 */
using System.Net.Http;
using Anthropic;
using Anthropic.Exceptions;
using Anthropic.Models.Beta;
using Anthropic.Models.Beta.Messages;

namespace DesktopMail.Core;

public sealed class AnthropicAiService : IAiService
{
    private readonly string key;
    private readonly string model;

    public AnthropicAiService(string apiKey, string model) { key = apiKey; this.model = model; }

    public async Task<AiResult> AskAsync(AiRequest request, CancellationToken ct)
    {
        var client = new AnthropicClient { ApiKey = key };
        var parameters = new MessageCreateParams
        {
            Model = model,
            MaxTokens = request.MaxTokens,
            System = request.System,
            OutputConfig = new() { Effort = Effort.Medium },
            Messages = [new BetaUserMessageParam { Content = request.Text }],
        };
        // The check is case-sensitive on the model name; the with expression copies the
        // parameters, adding the beta flag and fallbacks.
        if (!model.Contains("haiku"))
        {
            parameters = parameters with
            {
                Betas = [AnthropicBeta.ServerSideFallback2026_07_01],
                Fallbacks = new Default(),
            };
        }
        BetaMessage message;
        // The specific Anthropic exceptions come before the general AnthropicApiException so each
        // gets its own wording.
        try
        {
            message = await client.Beta.Messages.Create(parameters, ct);
        }
        catch (AnthropicUnauthorizedException ex)
        {
            throw new AiException("Anthropic did not accept the API key. Check it in Options > AI assistant.", ex);
        }
        catch (AnthropicForbiddenException ex)
        {
            throw new AiException($"This API key may not use {model}.", ex);
        }
        catch (AnthropicRateLimitException ex)
        {
            throw new AiException("The AI service is busy or the account's limit was reached. Try again in a minute.", ex);
        }
        catch (AnthropicPaymentRequiredException ex)
        {
            throw new AiException("The Anthropic account needs credit (check billing in the Anthropic Console).", ex);
        }
        catch (Anthropic5xxException ex)
        {
            throw new AiException("The AI service had a problem. Try again shortly.", ex);
        }
        catch (AnthropicApiException ex)
        {
            throw new AiException($"The AI service refused the request: {ex.Message}", ex);
        }
        catch (Exception ex) when ((ex is HttpRequestException or AnthropicIOException or TaskCanceledException)
            && !ct.IsCancellationRequested)
        {
            throw new AiException("Could not reach the AI service. Check the internet connection.", ex);
        }

        if (message.StopReason == BetaStopReason.Refusal)
        {
            throw new AiException("The AI declined this request.");
        }
        // Only text blocks are kept; other block kinds map to null and are dropped, and text
        // blocks are joined with newlines.
        var text = string.Join("\n", message.Content.Select(b => b.TryPickText(out var t) ? t.Text : null)
            .Where(t => t is not null)).Trim();
        if (text.Length == 0)
        {
            throw new AiException("The AI returned no text. Try again.");
        }
        return new AiResult(text, message.Usage.InputTokens, message.Usage.OutputTokens);
    }
}
