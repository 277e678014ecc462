using Xunit;
public class SmokeTest
{
    [Fact]
    public void ConnectsByWiFi()
    {
        Stands.Start();
        Stands.ConnectWiFi();
        Assert.Contains("get-fat", Stands.Sent());
    }
}
