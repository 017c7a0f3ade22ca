namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A user action that is submitted back for processing and shows as processing meanwhile.
/// </summary>
public abstract class ProcessingAction : UserAction
{
    protected ProcessingAction()
    {
    }

    protected ProcessingAction(string id, string message, string? groupId = null) : base(id, message, groupId)
    {
    }

    public bool Processing { get; set; }

    /// <summary>
    /// The class name in camelCase without the "Action" suffix, e.g. "credentialsLogin".
    /// </summary>
    public override string Type
    {
        get
        {
            var name = GetType().Name;
            if (name.EndsWith("Action", StringComparison.Ordinal))
            {
                name = name[..^"Action".Length];
            }
            return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
        }
    }

    /// <summary>
    /// Shows as processing until the session is done with the answer.
    /// </summary>
    public async Task SubmitWithProcessingAsync()
    {
        Processing = true;
        ActionCenter?.SendCurrentState();
        await SubmitAsync().ConfigureAwait(false);
    }

    protected override void AnswerEnded() => Processing = false;
}
