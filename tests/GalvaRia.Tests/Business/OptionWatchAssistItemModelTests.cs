/*
 * Checks that OptionWatchAssistItemModel reads a null quote value as NaN and parses a string value
 * as a number.
 */
using GalvaRia.Business.WatchAssist;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using Xunit;

namespace GalvaRia.Tests.Business;

public class OptionWatchAssistItemModelTests
{
    [Fact]
    public void AFieldThatArrivesAsNullReadsAsMissing()
    {
        // The null-forgiving values put real nulls into the dictionary.
        var model = new OptionWatchAssistItemModel(new WatchAssistItemDataModel(), new Dictionary<QuoteField, object>
        {
            [QuoteFields.position] = null!,
            [QuoteFields.transaction_amount] = null!,
            [QuoteFields.option_exercise_price] = "10"
        });

        Assert.True(double.IsNaN(model.Position));
        Assert.True(double.IsNaN(model.DayTransactionAmount));
        // The exercise price arrives as the string "10" and reads as the number 10.
        Assert.Equal(10, model.OptionExercisePrice);
    }
}
