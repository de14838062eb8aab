using System;
using System.IO;
using OathMail.Client;
using OathMail.Client.Config;
using Xunit;

namespace SolraTor.Tests
{
    public partial class AddInTests
    {
        [Fact]
        public void OptionsSignsAnAccountInAndStoresItsSettings()
        {
            // ConfigHandler settings are shared by every test in the class, so the values changed
            // here are saved and put back in the finally block.
            bool footer = ConfigHandler.DoFooter, warn = ConfigHandler.GetEmailWarn();
            AuthenticateSenderEnum action = ConfigHandler.UntrustedAction;
            try
            {
                Run("click btnOptions");
                Assert.Contains("lstAccounts -  | Erin | N | N", Dialogs("Sydetec Options"));
                Run("set lstAccounts Erin");
                // Deleting the account first clears its access token, so the token compared
                // further on can only come from the sign-in below.
                Run("press Delete Account");
                Dialogs("Disable Sydetec for '" + Erin + "'?");
                Run("press Yes");
                Assert.Equal("", ConfigHandler.GetAccessToken(Erin));

                Run("set lstAccounts Erin");
                Run("press Add Account");
                // The space and the ampersand must reach the service encoded, as %20 and %26 in
                // the query checked below.
                Run("set txtPass \"pass word&1\"");
                // Press retries until the dialog is no longer busy, because the sign-in leaves it
                // waiting on the service.
                Press("OK");
                Assert.Contains("button: Edit Account", Dialogs("lstAccounts *  | Erin | Y | N"));
                Assert.True(ConfigHandler.GetActive(Erin));
                Assert.Equal(svc.Page("getcreds.php", "username=" + Erin + "&pass=pass%20word%261").acctok, ConfigHandler.GetAccessToken(Erin));

                Run("set _chkAutoInvite true");
                Run("set _chkPersMsg true");
                Run("set txtPersMsg \"Join me on Sydetec\"");
                Run("set _footer true");
                Run("set _authenticateSenderCheck false");
                Run("set _emailWarnCheck false");
                // About opens a modal dialog over Options. The first OK closes About, the second
                // closes Options, and the settings are checked only after that.
                Run("press About Sydetec...");
                Dialogs("\"About Sydetec\" (modal)");
                Run("press OK");
                Run("press OK");
                Assert.DoesNotContain("Sydetec Options", Run("dialogs"));
                Assert.True(ConfigHandler.GetAutoInvite(Erin));
                Assert.Equal("Join me on Sydetec", ConfigHandler.GetPersonalMessage(Erin));
                Assert.True(ConfigHandler.DoFooter);
                Assert.Equal(AuthenticateSenderEnum.NoAction, ConfigHandler.UntrustedAction);
                Assert.False(ConfigHandler.GetEmailWarn());
            }
            finally
            {
                // Dialogs are closed first, so a failed assertion cannot leave one open for the
                // next test.
                CloseDialogs();
                // Erin is left inactive, as the other tests expect.
                ConfigHandler.SetActive(Erin, false);
                ConfigHandler.SetAutoInvite(Erin, false);
                ConfigHandler.SetPersonalMessage(Erin, "");
                ConfigHandler.DoFooter = footer;
                ConfigHandler.UntrustedAction = action;
                ConfigHandler.SetEmailWarn(warn);
            }
        }

        [Fact]
        public void NewAccountIsConfirmedByItsMail()
        {
            // A confirmation left from an earlier request arrives first: its code is no longer valid.
            string stale = Path.Combine(svc.Root, "stale.eml");
            // This mail's X-OM-Vercode does not belong to the request made below, so it must be
            // refused before the real confirmation is taken.
            File.WriteAllText(stale, "From: <register@oathmail.example>\r\nTo: <" + Dave + ">\r\nSubject: Confirm your Sydetec account\r\n" +
                "Message-ID: <" + Guid.NewGuid().ToString("N") + "@oathmail.example>\r\nX-OM-Vercode: stale\r\nX-OM-VercodeId: 1\r\n\r\nWelcome.\r\n");
            try
            {
                Run("deliver " + Dave + " " + stale);
                Run("click btnOptions");
                Run("set lstAccounts Dave");
                Run("press Add Account");
                Run("press \"I don't have a Sydetec account...\"");
                Run("set txtPass dave-pw");
                Run("set txtPassConf dave-pw");
                Run("press OK");
                Dialogs("An email has been sent to " + Dave);
                Run("press OK");
                WaitFor(() => !Run("dialogs").Contains("Sydetec Setup"));

                Run("receive");
                // The stale code is refused first. Only the mail sent for this request verifies
                // the address.
                Dialogs("text: invalid verification code");
                Run("press OK");
                Dialogs("Your email address has been verified");
                Run("set txtPass wrong");
                Press("OK");
                Dialogs("The password you entered was not valid");
                Run("press OK");
                Run("set txtPass dave-pw");
                Press("OK");
                Dialogs("Your tokens have been configured automatically");
                Run("press OK");
                WaitFor(() => ConfigHandler.GetActive(Dave));
                Assert.Equal(svc.Page("getcreds.php", "username=" + Dave + "&pass=dave-pw").acctok, ConfigHandler.GetAccessToken(Dave));
                WaitFor(() => !Run("dialogs").Contains("Sydetec Setup"));
                Run("press Cancel");
            }
            finally
            {
                CloseDialogs();
                ConfigHandler.SetActive(Dave, false);
            }
        }

        [Fact]
        public void SetupDialogSaysWhatWentWrong()
        {
            try
            {
                Run("click btnOptions");
                Run("set lstAccounts Erin");
                Run("press Add Account");
                Run("set txtPass wrong");
                Press("OK");
                Dialogs("The password you entered was not valid");
                Run("press OK");
                Run("set cmbEmails " + Carol);
                Press("OK");
                // Carol has no credentials with the service.
                Dialogs("unable to find any credentials for that email");
                Run("press OK");
                Run("set cmbEmails " + Erin);
                Press("I don't have a Sydetec account...");
                Run("set txtPass pw");
                Run("set txtPassConf other");
                Run("press OK");
                Dialogs("The passwords you entered do not match");
                Run("press OK");
                Run("set txtPassConf pw");
                Run("press OK");
                // Erin is already registered, so the dialog goes back to sign-in.
                Dialogs("This email is already registered");
                Run("press OK");
                Dialogs("link: I don't have a Sydetec account...");
                Run("press Cancel");
                Run("press Cancel");
                // None of the failed attempts may leave an account active.
                Assert.False(ConfigHandler.GetActive(Erin));
                Assert.False(ConfigHandler.GetActive(Carol));
            }
            finally
            {
                CloseDialogs();
            }
        }

        /// <summary>Polls the open dialogs until they show the text (dialogs open from worker threads).</summary>
        private string Dialogs(string text)
        {
            string d = null;
            // d keeps the last list read, so the caller gets the text that matched.
            WaitFor(() => (d = Run("dialogs")).Contains(text));
            return d;
        }

        /// <summary>Presses the button once the dialog is no longer busy ("Please wait") and shows it enabled.</summary>
        private void Press(string button)
        {
            // The press is tried only once "Please wait" is gone. A press answered with "no
            // button" is tried again on the next poll.
            WaitFor(() => !Run("dialogs").Contains("label: Please wait") && !Run("press \"" + button + "\"").Contains("error: ArgumentException: no button"));
        }

        private void CloseDialogs()
        {
            // Six rounds at most, so a dialog that will not close cannot hang the test. A dialog
            // without Cancel reports an error and gets OK instead.
            for (int i = 0; i < 6 && !Run("dialogs").StartsWith("no dialogs"); i++)
                if (Run("press Cancel").Contains("error:")) Run("press OK");
        }
    }
}
