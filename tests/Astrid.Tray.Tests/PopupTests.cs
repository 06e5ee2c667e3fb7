namespace Astrid.Tray.Tests;

public class PopupTests
{
    /// <summary>TrayContext calls FocusChat and SendChat right after ShowNearTray, long before the page has loaded.</summary>
    [Fact]
    public void Messages_wait_for_the_page_and_what_it_posts_is_raised()
    {
        var said = new List<string>();
        var popup = Ui.Run(() =>
        {
            var form = new PopupForm(new TrayConfig("http://127.0.0.1:9/", "token"), SystemIcons.Application, false);
            form.AppSaid += said.Add;
            form.ShowNearTray();
            form.FocusChat();
            form.SendChat("hi");
            return form;
        });
        try
        {
            string[] page = ["http://127.0.0.1:9/app/", """{"action":"focus-chat"}""", """{"action":"send","text":"hi"}""", ""];
            Ui.Until(() => Ui.Page(popup) == string.Join(Environment.NewLine, page));

            Ui.PageSays(popup, "signed-out");
            Ui.Until(() => said.SequenceEqual(["signed-out"]));
        }
        finally { Ui.Run(popup.Dispose); }
    }
}
