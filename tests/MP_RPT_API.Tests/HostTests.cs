/*
 * Checks that each of the three controllers answers a GET with the same fixed message, and that a
 * POST whose CONSTRING names a database that cannot be reached answers an empty body.
 */
namespace MP_RPT_API.Tests;

public class HostTests
{
    [Theory]
    [InlineData("MaterialReport")]
    [InlineData("MaterialAnalysis")]
    [InlineData("PurchaseReportSvc")]
    public void GetAnswersLoadingMessage(string controller)
    {
        // The expected text keeps its double quotes because the raw answer is a JSON string
        // literal, not bare text.
        Assert.Equal("\"Master API Loading....\"", Api.Get(controller));
    }

    [Fact]
    public void PostToUnreachableDatabaseAnswersWhatTheCatchLeaves()
    {
        var body = new Dictionary<string, string>
        {
            ["REQTYPE"] = "GET_DEPARTMENT", ["COMPID"] = "C1", ["USERID"] = "U1",
            ["CONSTRING"] = "Data Source=127.0.0.1,1;Initial Catalog=MP_RPT;User ID=sa;Password=sa;Connect Timeout=5"
        };
        Assert.Equal("", Api.PostRaw("MaterialReport", body));
    }
}
