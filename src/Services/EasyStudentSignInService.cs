/*
 * Keeps recent sign-in details in the Windows PasswordVault under resource "Dalvetra", one
 * credential per user, with the whole JSON object stored as the password. The order of those users
 * is tracked by a JSON-serialized queue of user names kept in LocalSettings under easyUsersQueue.
 * Adding a user moves them to the newest end and, once 18 are held, evicts the oldest from both
 * stores. A separate credential named lastUser holds the last signed-in user.
 */
using System;
using System.Collections.Generic;
using Windows.Data.Json;
using Windows.Security.Credentials;
using Windows.Storage;

namespace Dalvetra.Services
{
    public class EasyStudentSignInService
    {
        /// <summary>
        /// Also used as the initial queue capacity; a queue already holding 18 names loses its
        /// oldest before the next is added, so at most 18 remain.
        /// </summary>
        private const int TotalAllowedCachedEasyUsers = 18;

        /// <summary>
        /// Read on each access, so every method works against the current LocalSettings.
        /// </summary>
        private Windows.Storage.ApplicationDataContainer AppDataContainer
        {
            get
            {
                return Windows.Storage.ApplicationData.Current.LocalSettings;
            }
        }

        /// <summary>
        /// On first run, when no queue is stored yet, an empty queue is saved and every vault
        /// credential whose JSON lacks lastUsername is removed.
        /// </summary>
        public EasyStudentSignInService()
        {
            if (!AppDataContainer.Values.TryGetValue("easyUsersQueue", out _))
            {
                Queue<string> easyUsers = new Queue<string>(TotalAllowedCachedEasyUsers);
                AppDataContainer.Values.Add("easyUsersQueue", System.Text.Json.JsonSerializer.Serialize(easyUsers));

                RemoveAllEasySignIns();
            }
        }

        public void AddEasySignInInfoAsync(JsonObject easyUserJsonObj)
        {
            PasswordVault vault = new PasswordVault();
            // Relies on the queue key that the constructor creates. The deserialized copy is
            // written back only as the last step of the try block.
            AppDataContainer.Values.TryGetValue("easyUsersQueue", out object scannedUsersObj);
            Queue<string> easyUsers = System.Text.Json.JsonSerializer.Deserialize<Queue<string>>(scannedUsersObj.ToString());

            try
            {
                var easyUser = easyUserJsonObj.GetNamedString("easyUser", "");

                //if the existing user already exists within the queue, we take it out so it is re-added as the newest
                if (easyUsers.Contains(easyUser))
                {
                    // Queue has no remove-by-value, so it is rebuilt without the name, keeping the
                    // others in order. For example, re-adding b to [a, b, c] gives [a, c], and b
                    // is then appended as newest.
                    Queue<string> temp = new Queue<string>();
                    while (easyUsers.Count > 0)
                    {
                        string tempStudent = easyUsers.Dequeue();
                        if (tempStudent != easyUser) //Ensure the student in hand isn't the potential (existing) student
                        {
                            temp.Enqueue(tempStudent);
                        }
                    }
                    easyUsers = temp;

                    PasswordCredential oldStudentCredential = vault.Retrieve("Dalvetra", easyUser);
                    vault.Remove(oldStudentCredential);
                }

                //Dequeue the oldest in the queue if limit is passed
                if (easyUsers.Count >= TotalAllowedCachedEasyUsers)
                {
                    // The eviction check runs after duplicate removal, so re-adding an existing
                    // user to a full queue drops the count to 17 and evicts nobody.
                    string oldest = easyUsers.Dequeue();
                    var oldestObj = vault.Retrieve("Dalvetra", oldest);
                    vault.Remove(oldestObj);
                }

                //Re-add the newest (student) to the vault and queue
                vault.Add(new PasswordCredential("Dalvetra", easyUserJsonObj.GetNamedString("easyUser", ""), easyUserJsonObj.Stringify()));
                easyUsers.Enqueue(easyUserJsonObj.GetNamedString("easyUser", ""));
                // Exceptions are swallowed; because this save comes last, a failure leaves the
                // stored queue unchanged while any earlier vault removals remain.
                AppDataContainer.Values["easyUsersQueue"] = System.Text.Json.JsonSerializer.Serialize(easyUsers);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Stored under the fixed user name lastUser, outside the easy-user queue; failures are
        /// swallowed.
        /// </summary>
        public void AddLastUserSignInInfoAsync(JsonObject lastUserJsonObj)
        {
            PasswordVault vault = new PasswordVault();
            try
            {
                //Add the last signed in user to the vault
                vault.Add(new PasswordCredential("Dalvetra", "lastUser", lastUserJsonObj.Stringify()));
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// A missing credential or a password that is not valid JSON gives null instead of an
        /// exception.
        /// </summary>
        public JsonObject FindEasySignInInfoAsync(string easyUser)
        {
            try
            {
                return JsonObject.Parse(new PasswordVault().Retrieve("Dalvetra", easyUser).Password);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// The caller supplies the vault user name, such as lastUser as written by
        /// AddLastUserSignInInfoAsync.
        /// </summary>
        public JsonObject FindLastSignedUserAsync(string lastUser)
        {
            try
            {
                return JsonObject.Parse(new PasswordVault().Retrieve("Dalvetra", lastUser).Password);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads each password so its text can be tested. Every credential regardless of resource
        /// is removed unless its JSON contains lastUsername, and then the stored queue is emptied.
        /// </summary>
        public void RemoveAllEasySignIns()
        {
            PasswordVault vault = new PasswordVault();
            var credentials = vault.RetrieveAll();
            foreach (PasswordCredential pc in credentials)
            {
                pc.RetrievePassword();
                if (!pc.Password.Contains("lastUsername"))
                {
                    vault.Remove(pc);
                }
            }

            AppDataContainer.Values.TryGetValue("easyUsersQueue", out object scannedUsersObj);
            Queue<string> easyUsers = System.Text.Json.JsonSerializer.Deserialize<Queue<string>>(scannedUsersObj.ToString());
            easyUsers.Clear();
            AppDataContainer.Values["easyUsersQueue"] = System.Text.Json.JsonSerializer.Serialize(easyUsers);
        }

        /// <summary>
        /// Matches on the JSON content containing lastUsername, not on the lastUser user name.
        /// </summary>
        public void RemoveLastSignedUser()
        {
            PasswordVault vault = new PasswordVault();

            var credentials = vault.RetrieveAll();
            foreach (PasswordCredential pc in credentials)
            {
                pc.RetrievePassword();
                if (pc.Password.Contains("lastUsername"))
                {
                    vault.Remove(pc);
                }
            }
        }

        public void PrintAllEasySignIns()
        {
            PasswordVault vault = new PasswordVault();
            int totalCreds = 0;
            var credentials = vault.RetrieveAll();
            foreach (PasswordCredential pc in credentials)
            {
                if (!pc.UserName.Equals("lastUser"))
                {
                    totalCreds++;
                    pc.RetrievePassword();
                }
            }

            AppDataContainer.Values.TryGetValue("easyUsersQueue", out object scannedUsersObj);
            Queue<string> easyUsers = System.Text.Json.JsonSerializer.Deserialize<Queue<string>>(scannedUsersObj.ToString());

            totalCreds = 0;
            foreach (string tempStudent in easyUsers)
            {
                totalCreds++;
            }
        }

        public void PrintLastSignedUser()
        {
            var credentials = new PasswordVault().RetrieveAll();
            foreach (PasswordCredential pc in credentials)
            {
                if (pc.UserName.Equals("lastUser"))
                {
                    pc.RetrievePassword();
                }
            }
        }

        public void PrintVaultContents()
        {
            PasswordVault vault = new PasswordVault();
            int totalCreds = 0;
            foreach (PasswordCredential pc in vault.RetrieveAll())
            {
                pc.RetrievePassword();
                totalCreds++;
            }
        }
    }
}
