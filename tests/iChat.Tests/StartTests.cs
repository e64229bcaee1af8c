namespace iChat.Tests
{
    [Collection("app")]
    public class StartTests
    {
        [Fact]
        public void FreshStartShowsSignIn()
        {
            using (var host = new AppHost())
            {
                host.Expect("== AuthActivity");
                host.Device.Type("#etEmail", "ivan@example.com");
                host.Expect("\"ivan@example.com\"");
                host.Device.Tap("#btRegister");
                host.Expect("== RegisterActivity");
                host.Device.Back();
                host.Expect("== AuthActivity");
            }
        }
    }
}
