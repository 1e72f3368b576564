/*
 * Tests of the tray's server-dialog path: each test writes the answers file at Answers, forces a
 * poll through DialogAPIDelayedInitializer, and checks the shared PrineVikMenuDataModel singleton.
 * The tests sit in the "tray" collection, so xunit runs them one after another, never in parallel,
 * since they share the model, the answers file, InternetStatus and ActionIDsConfig. Change-merge
 * rules are checked directly on MergeMenuItemsFromServer, and the last test checks ChangeView
 * through the license manager.
 */
using System.IO;
using System.Linq;
using System.Threading;
using LicenseNotifier;
using ManagedConfig;
using Dialog_API;
using Xunit;
using static PrineVik.Tests.TrayFixture;

namespace PrineVik.Tests
{
    [Collection("tray")]
    public class DialogApiTests
    {
        private readonly PrineVikMenuDataModel model = PrineVikMenuDataModel.Instance;

        private static void Answer(params string[] lines)
        {
            File.WriteAllLines(Answers, lines);
        }

        /// <summary>
        /// A poll as the background thread runs it when forced, with the network up.
        /// </summary>
        private static void Poll()
        {
            // Cleared before each forced poll because, as the unreachable-server test shows, a
            // forced poll does not ask the server while this flag is true.
            InternetStatus.Instance.NoInternetAvailable = false;
            DialogAPIDelayedInitializer.Instance.OnTormeraLicenseChanged();
        }

        private static UpdateBlockContextMenu MenuItem(string uid, bool bold)
        {
            // The uid doubles as the menu text, and a null uid gives a null ActionID, which
            // MergeReportsOnlyRealChanges uses for an item without an action.
            return new UpdateBlockContextMenu { MenuText1 = uid, IsBold = bold, ActionID = uid == null ? null : new ActionID { uid = uid } };
        }

        [Fact]
        public void PollFillsTheMenuModelFromTheAnswers()
        {
            // The buy-now and update captions are left empty, and the test expects the model to
            // show "Buy now" and "Update available" for them, while the update tooltip "Tormera
            // 2.1" is passed through as it stands.
            Answer("buynow=buynowEnabled||", "update=true||Tormera 2.1", "item=a|First|bold|CloseTormera", "item=b|Second|plain|CloseTormera");
            Poll();
            Until(() => model.MenuItemsFromServer.Count == 2 && model.UpdateButtonAvailable);

            Assert.Equal(new[] { "First", "Second" }, model.MenuItemsFromServer.Select(i => i.MenuText1));
            Assert.True(model.MenuItemsFromServer[0].IsBold);
            Assert.Equal("Update available", model.UpdateButtonCaption);
            Assert.Equal("Tormera 2.1", model.UpdateButtonToolTip);
            Assert.True(model.BuyNowButtonAvailable);
            Assert.Equal("Buy now", model.BuyNowButtonCaption);
        }

        [Fact]
        public void BuyNowFollowsTheAnsweredStateAndCaption()
        {
            Answer("buynow=buynowDisabled|Get it|Offer");
            Poll();
            Until(() => model.BuyNowButtonCaption == "Get it");
            Assert.False(model.BuyNowButtonAvailable);
            Assert.Equal("Offer", model.BuyNowButtonToolTip);

            // An empty caption in the second answer must bring back "Buy now" rather than keep the
            // earlier "Get it".
            Answer("buynow=buynowEnabled||");
            Poll();
            Until(() => model.BuyNowButtonCaption == "Buy now" && model.BuyNowButtonAvailable);
        }

        [Fact]
        public void ClickedBoldItemRunsItsActionAndStaysPlain()
        {
            Answer("item=news|News|bold|CloseTormera");
            Poll();
            Until(() => model.MenuItemsFromServer.Count == 1 && model.MenuItemsFromServer[0].IsBold);

            // The click must clear the bold in the model and store an un-bold mark for "news" in
            // ActionIDsConfig.
            model.ItemClicked("news");
            Until(() => !model.MenuItemsFromServer[0].IsBold);
            Assert.True(ActionIDsConfig.Instance.GetUnBold("news"));

            // The server answers "news" bold again, yet the stored mark keeps it plain; the extra
            // item "more" makes a count of 2 the sign that this second poll has been merged.
            Answer("item=news|News|bold|CloseTormera", "item=more|More|plain|CloseTormera");
            Poll();
            Until(() => model.MenuItemsFromServer.Count == 2);
            Assert.False(model.MenuItemsFromServer[0].IsBold);
        }

        [Fact]
        public void BuyNowWithoutTormeraOpensTheDemoBuyDialog()
        {
            Answer("buynow=buynowEnabled||");
            Poll();
            Until(() => model.BuyNowButtonAvailable);
            var item = Item(CreateMenu(), "Buy now");

            // The click runs on the UI thread through OnUi, and both expected lines are looked for
            // in the captured output.
            string output = Output(() => OnUi(item.PerformClick));

            Assert.Contains("buy now dialog (BuyNowParam_Demo)", output);
            Assert.Contains("Buy now dialog: nothing can be bought here", output);
        }

        [Fact]
        public void UnreachableServerLeavesTheMenuAndIsTriedAgainAfterANetworkChange()
        {
            Answer("item=kept|Kept|plain|CloseTormera");
            Poll();
            Until(() => model.MenuItemsFromServer.Count == 1 && model.MenuItemsFromServer[0].MenuText1 == "Kept");

            // With the file gone the server cannot be reached, and the test expects the flag to
            // turn true while the item merged earlier stays in the menu.
            File.Delete(Answers);
            Poll();
            Until(() => InternetStatus.Instance.NoInternetAvailable);
            Assert.Equal("Kept", model.MenuItemsFromServer.Single().MenuText1);

            // While offline a forced poll does not ask the server.
            Answer("item=back|Back|plain|CloseTormera");
            DialogAPIDelayedInitializer.Instance.OnTormeraLicenseChanged();
            // A fixed wait, since the expected outcome is that nothing changes and there is no
            // condition to wait for.
            Thread.Sleep(2500);
            Assert.Equal("Kept", model.MenuItemsFromServer.Single().MenuText1);

            Poll();
            Until(() => model.MenuItemsFromServer.Single().MenuText1 == "Back");
        }

        [Fact]
        public void MergeReportsOnlyRealChanges()
        {
            File.Delete(Answers);
            int changes = 0;
            // Counts each DataModelChanged raise; the finally unhooks it so the singleton model
            // does not keep it for later tests.
            System.EventHandler counter = (sender, e) => changes++;
            model.DataModelChanged += counter;
            try
            {
                model.MergeMenuItemsFromServer(new[] { MenuItem("x", false), MenuItem("y", false) }.ToList());
                changes = 0;
                model.MergeMenuItemsFromServer(new[] { MenuItem("x", false), MenuItem("y", false) }.ToList());
                Assert.Equal(0, changes);
                model.MergeMenuItemsFromServer(new[] { MenuItem("y", false), MenuItem("x", false) }.ToList());
                Assert.Equal(1, changes);
                model.MergeMenuItemsFromServer(new[] { MenuItem("y", false), MenuItem("x", true) }.ToList());
                Assert.Equal(2, changes);
                // Trace of the count: same list 0, swapped order 1, "x" turned bold 2, the
                // null-uid item replacing "x" 3, and the same null-uid list again 4, so an item
                // without a uid counts as a change even when merged unchanged.
                model.MergeMenuItemsFromServer(new[] { MenuItem("y", false), MenuItem(null, false) }.ToList());
                model.MergeMenuItemsFromServer(new[] { MenuItem("y", false), MenuItem(null, false) }.ToList());
                Assert.Equal(4, changes);

                // An item marked un-bold comes in plain.
                ActionIDsConfig.Instance.SetUnBold("z", true);
                model.MergeMenuItemsFromServer(new[] { MenuItem("z", true) }.ToList());
                Assert.False(model.MenuItemsFromServer.Single().IsBold);
            }
            finally
            {
                model.DataModelChanged -= counter;
            }
        }

        [Fact]
        public void ChangeViewWritesTheConfigAndStartsTormera()
        {
            var licenseManager = new PrineVikLicenseManager(PrineVikConfig.Instance.getTormeraConfig());
            string config = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Tormera", "Tormera.config");

            // Expected to write "TormeraView=3" into Tormera.config under the user's application
            // data folder and to start Tormera, which CloseTormera ends before the test returns.
            licenseManager.ChangeView(3);

            Assert.Contains("TormeraView=3", File.ReadAllLines(config));
            Until(() => PrineVikUtils.IsTormeraRunning());
            CloseTormera();
        }
    }
}
