namespace SolraTor
{
    // MiniOptions in sign-in mode, handing back AccessToken/AccessSecret; UserName is its Email.
    public class AccountSetup : MiniOptions
    {
        public AccountSetup() : base(true)
        {
        }

        public string UserName
        {
            get { return Email; }
            set { Email = value; }
        }
    }
}
