// Stand-in for USAT's card management SOAP service (getUser, createUserWithMobile,
// registerAnotherCard), which the client calls with MTOM. It keeps users (email or mobile,
// password, cards) in memory and answers returnCode 1 or an error code with a message.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Service.CreditHandler.USATCardManagementService;

namespace Stubs
{
    public class CardManagementServer
    {
        public class User
        {
            public string Email, Mobile, Password;
            public List<string> Cards = new List<string>();
        }

        private readonly object sync = new object();
        private readonly List<User> users = new List<User>();

        public User Find(string credential)
        {
            lock (sync)
                return users.FirstOrDefault(x => x.Email == credential || x.Mobile == credential);
        }

        public async Task Handle(HttpContext context)
        {
            var operation = await Soap.ReadOperation(context.Request);
            string Text(string name) => Soap.Text(operation, name);
            PSTokenResponse answer;
            lock (sync)
            {
                answer = operation.Name.LocalName switch
                {
                    "getUser" => Find(Text("credential"))?.Password == Text("password") ? Ok("User found") : Error(2, "User not found"),
                    "registerAnotherCard" => Register(Find(Text("credential")), Text("password"), Text("cardNumber")),
                    "createUserWithMobile" => Create(Text("email"), Text("mobile"), Text("preferredCommType") == "0", Text("password"), Text("confirmPassword"), Text("cardNumber")),
                    _ => Error(9, "Unknown operation")
                };
            }
            await Soap.Reply(context.Response, operation, answer);
        }

        private static PSTokenResponse Ok(string message) => new PSTokenResponse() { returnCode = 1, returnMessage = message };
        private static PSTokenResponse Error(int code, string message) => new PSTokenResponse() { returnCode = code, returnMessage = message };

        private bool Registered(string card) => users.Any(x => x.Cards.Contains(card));

        private PSTokenResponse Register(User user, string password, string card)
        {
            if (user == null || user.Password != password)
                return Error(2, "User not found");
            if (Registered(card))
                return Error(4, "Card is already registered");
            user.Cards.Add(card);
            return Ok("Card registered");
        }

        private PSTokenResponse Create(string email, string mobile, bool byEmail, string password, string confirmPassword, string card)
        {
            var credential = byEmail ? email : mobile;
            if (string.IsNullOrEmpty(credential) || Find(credential) != null)
                return Error(3, "User already exists");
            if (Registered(card))
                return Error(4, "Card is already registered");
            if (password != confirmPassword)
                return Error(5, "Passwords do not match");

            var user = new User() { Email = email, Mobile = mobile, Password = password };
            user.Cards.Add(card);
            users.Add(user);
            return Ok("User created");
        }
    }
}
