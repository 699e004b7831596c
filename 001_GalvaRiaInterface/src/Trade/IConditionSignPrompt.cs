/*
 * Opens a sign prompt for a URL and returns its outcome with the answer.
 */
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

public interface IConditionSignPrompt
{
    Task<(ConditionSignPromptResult Result, ConditionSignAnswer Answer)> RequestAsync(string url);
}
