/*
 * Checks UnifiedApi's error-text fallback order and email-input normalization against fixed
 * inputs.
 */
using Xunit;

public class UnifiedApiTests
{
    [Fact]
    public void FriendlyApiErrorPrefersKnownCodesThenMessageThenStatus()
    {
        // Static state, set before any call so the expected English strings hold.
        Core.Zh = false;
        Assert.Equal("Invalid 6-digit verification code", UnifiedApi.FriendlyApiError(new ApiResp { StatusCode = 401, ErrorCode = "INVALID_CODE" }));
        // Without a known code, status 401 outranks the message.
        Assert.Equal("Session expired; please sign in again", UnifiedApi.FriendlyApiError(new ApiResp { StatusCode = 401, ErrorMessage = "nope" }));
        Assert.Equal("quota exceeded", UnifiedApi.FriendlyApiError(new ApiResp { StatusCode = 429, ErrorMessage = "quota exceeded" }));
        // No code or message falls back to the default status, 0.
        Assert.Equal("HTTP 0", UnifiedApi.FriendlyApiError(new ApiResp()));
    }

    [Fact]
    public void NormalizeEmailInputTrimsLowersAndCompletesDigits()
    {
        Assert.Equal("12345@qq.com", UnifiedApi.NormalizeEmailInput(" 12345 "));
        Assert.Equal("ann@example.com", UnifiedApi.NormalizeEmailInput(" Ann@Example.COM "));
        // Four digits stay unchanged, while five gain the domain.
        Assert.Equal("1234", UnifiedApi.NormalizeEmailInput("1234"));
    }
}
