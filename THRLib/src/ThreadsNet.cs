/*
 * Wraps a Threads API client to log in with stored credentials, fill an AccountModel with profile
 * data and publish text or image posts. Login must succeed first, since UpdateProfile and
 * PostAsync read the user ID and token it stores in Account.
 */
using MDLib;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Threads.Api;
namespace THRLib
{
    public class ThreadsNet
    {
        public string Username = "";
        public string Password = "";
        public AccountModel Account = new AccountModel();
        /// <summary>
        /// One HttpClient is created per instance and reused by every call.
        /// </summary>
        ThreadsApi ThreadsApi = new ThreadsApi(new HttpClient());
        public async Task<bool> Login()
        {
            var data = await ThreadsApi.LoginAsync(Username, Password, CancellationToken.None);
            if (data == null) return false;
            Account.Username = Username;
            Account.Password = Password;
            Account.UserID = data.UserId;
            Account.Token = data.Token;
            return true;
        }
        public async Task<bool> UpdateProfile()
        {
            // The user ID is kept as a string, so a non-numeric value returns false before any
            // request.
            if (!long.TryParse(Account.UserID,out var userId)) return false;
            var data = await ThreadsApi.GetUserProfileAsync(Account.Username, userId, Account.Token, CancellationToken.None);
            if (data == null) return false;
            Account.FullName = data.FullName;
            Account.ProfilePicture = data.ProfilePicUrl;
            Account.FollowersCount = data.FollowerCount;
            return true;
        }
        public async Task<string> PostAsync(string text,string imagePath)
        {
            // A null or empty path posts text only; otherwise the path goes into an upload
            // request.
            if(string.IsNullOrEmpty(imagePath))
                return await ThreadsApi.PostAsync(Account.UserID, text, Account.Token, CancellationToken.None);

            var req = new Threads.Api.Models.ImageUploadRequest() { Path = imagePath };
            return await ThreadsApi.PostImageAsync(Account.UserID, text, Account.Token, req, CancellationToken.None);
        }
    }
}
