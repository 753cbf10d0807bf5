/*
 * Checks the static helpers of HusqvarnaValues with fixed inputs: error codes to text with a
 * fallback, underscore tokens to title-case words, model names stripped of marks and prefix, and
 * typed reads from parsed JSON that return null, empty or false instead of throwing.
 */
using System;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

public class ValuesTests
{
  [Fact]
  public void ErrorWordsAndAlertsCoverKnownAndAbsentCodes()
  {
    Assert.Equal("Error Lifted", HusqvarnaValues.errorWords(8));
    // A code past the known table (140) and a negative code both fall back to cOtherError.
    Assert.Equal(HusqvarnaValues.cOtherError, HusqvarnaValues.errorWords(140));
    Assert.Equal(HusqvarnaValues.cOtherError, HusqvarnaValues.errorWords(-1));
    var alerts = HusqvarnaValues.errorAlerts();
    Assert.Single(alerts, a => a == "Error Outside Of Map");
    // The alert list ends with the fallback text.
    Assert.Equal(HusqvarnaValues.cOtherError, alerts[alerts.Count - 1]);
  }

  [Fact]
  public void WordsTurnTokensAndHeadlightModesIntoDisplayText()
  {
    Assert.Equal("Parked In Cs", HusqvarnaValues.words("PARKED_IN_CS"));
    // Leading, trailing and doubled underscores add no empty words.
    Assert.Equal("Going Home", HusqvarnaValues.words("_GOING__HOME_"));
    Assert.Equal(string.Empty, HusqvarnaValues.words("___"));
    Assert.Equal(string.Empty, HusqvarnaValues.words(null));
    // A stored headlight mode shows as the mode's choice, whatever its case.
    Assert.Equal("Flash", HusqvarnaValues.words("Flashing"));
    Assert.Equal("Flash", HusqvarnaValues.words("FLASHING"));
  }

  [Fact]
  public void ModelDropsMarksPrefixAndSymbols()
  {
    Assert.Equal("450X", HusqvarnaValues.model("AUTOMOWER® 450X"));
    // The hyphen and the slash each become one space, giving "Model A 12".
    Assert.Equal("Model A 12", HusqvarnaValues.model("Model-A / 12"));
    Assert.Equal(string.Empty, HusqvarnaValues.model(null));
    // A name that is only the prefix leaves nothing.
    Assert.Equal(string.Empty, HusqvarnaValues.model("Automower"));
  }

  [Fact]
  public void TypedReadersNeverThrowOnMissingOrMistypedFields()
  {
    JObject reply = JObject.Parse("{\"n\":12.9,\"s\":\" -7 \",\"bad\":\"12.5\",\"b\":\"TRUE\",\"one\":1,\"t\":60000,\"zero\":0,\"nil\":null}");
    // A JSON number 12.9 is cut to 12, yet the string "12.5" below gives null.
    Assert.Equal(12, HusqvarnaValues.num(HusqvarnaValues.at(reply, "n")));
    Assert.Equal(-7, HusqvarnaValues.num(HusqvarnaValues.at(reply, "s")));
    Assert.Null(HusqvarnaValues.num(HusqvarnaValues.at(reply, "bad")));
    Assert.Null(HusqvarnaValues.num(HusqvarnaValues.at(reply, "missing")));
    Assert.Null(HusqvarnaValues.at(new JArray(), "n"));
    Assert.Equal(string.Empty, HusqvarnaValues.str(HusqvarnaValues.at(reply, "nil")));
    Assert.Equal("12.9", HusqvarnaValues.str(HusqvarnaValues.at(reply, "n")));
    Assert.True(HusqvarnaValues.flag(HusqvarnaValues.at(reply, "b")));
    // The number 1 does not count as true, while the text "TRUE" does.
    Assert.False(HusqvarnaValues.flag(HusqvarnaValues.at(reply, "one")));
    Assert.False(HusqvarnaValues.flag(null));
    // The value counts milliseconds from the Unix epoch: 60000 ms is one minute past midnight, 1
    // January 1970.
    Assert.Equal(new DateTime(1970, 1, 1, 0, 1, 0), HusqvarnaValues.wallClock(HusqvarnaValues.at(reply, "t")));
    // Zero is read as no time at all.
    Assert.Null(HusqvarnaValues.wallClock(HusqvarnaValues.at(reply, "zero")));
    Assert.Null(HusqvarnaValues.wallClock(HusqvarnaValues.at(reply, "bad")));
  }
}
