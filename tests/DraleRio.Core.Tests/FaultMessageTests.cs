/*
 * How server faults and API error codes become the user's message: the fault map's anchors,
 * wrappers and keyword rules, the generic fallback, and the REST error codes.
 */
using DraleRio.Core.Rest;

namespace DraleRio.Core.Tests;

public class FaultMessageTests
{
    public FaultMessageTests() => Localizer.Language = AppLanguage.English;

    [Fact]
    public void SoapFaultKeepsTheRawTextAndShowsItsLocalizedMeaning()
    {
        var ex = SoapException.SoapFault("Autentificarea a esuat");
        Assert.Equal(SoapException.FaultKind.SoapFault, ex.Kind);
        Assert.Equal("Autentificarea a esuat", ex.RawFault);
        Assert.Equal(Localizer.L("error.fault.appTokenRejected"), ex.Message);
    }

    [Theory]
    // A wrapper whose cause names a known rule reports the cause.
    [InlineData("Codul OTP nu a putut fi validat: Codul OTP a expirat", "error.fault.expiredOtp", null)]
    // A wrapper with an unknown cause reports the operation with the cause as detail.
    [InlineData("Autentificarea nu s-a putut realiza: null", "error.fault.op.validateCredentials", "null")]
    // No wrapper: the keyword rules run over the whole text, accents ignored.
    [InlineData("Parola introdusă este incorectă", "error.fault.invalidCredentials", null)]
    // Nothing matches: the server text is shown verbatim.
    [InlineData("  Eroare necunoscută  ", "error.serverGeneric", "Eroare necunoscută")]
    public void FaultsMapToTheirMessages(string raw, string key, string? detail)
    {
        var expected = detail is null ? Localizer.L(key) : Localizer.L(key, detail);
        Assert.Equal(expected, ServerFaultMap.Localize(raw));
    }

    [Theory]
    [InlineData("Invalid_PIN", null, "error.fault.invalidPin")]
    [InlineData("invalid_grant", null, "error.fault.invalidCredentials")]
    [InlineData("second_factor_required", null, "error.fault.secondFactorRequired")]
    public void ApiErrorCodesMapToTheirMessages(string code, string? description, string key)
    {
        var ex = RestException.Api(code, description, 400);
        Assert.Equal(Localizer.L(key), ex.Message);
        Assert.Equal(400, ex.HttpStatus);
    }

    [Fact]
    public void UnknownApiCodeShowsTheTrimmedDescriptionOrTheCode()
    {
        Assert.Equal(Localizer.L("error.serverGeneric", "Too many"), RestException.Api("quota", " Too many ", 429).Message);
        Assert.Equal(Localizer.L("error.serverGeneric", "quota"), RestException.Api("quota", "  ", 429).Message);
    }
}
