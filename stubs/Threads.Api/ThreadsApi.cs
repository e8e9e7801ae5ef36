/*
 * STAND-IN for the Threads.Api client and the Threads service, which can't be had here. It does
 * the service's work on a local folder: users.json holds the users a person adds (username,
 * password, id, full name, followers, picture URL) and the token each login issues; each post is
 * written to posts/ with its text and a copy of its image. The folder is THREADS_API_STUB_DIR,
 * else "threads-stub" beside the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Threads.Api
{
    public class ThreadsApi
    {
        private static readonly object StoreLock = new object();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions() { WriteIndented = true };

        public ThreadsApi(HttpClient httpClient)
        {
        }

        public static string StoreDirectory =>
            Environment.GetEnvironmentVariable("THREADS_API_STUB_DIR") ?? Path.Combine(AppContext.BaseDirectory, "threads-stub");

        private static string UsersFile => Path.Combine(StoreDirectory, "users.json");

        public Task<Models.LoginResponse> LoginAsync(string username, string password, CancellationToken ct)
        {
            lock (StoreLock)
            {
                var users = ReadUsers();
                var user = users.FirstOrDefault(u => u.Username == username && u.Password == password);
                if (user == null) return Task.FromResult<Models.LoginResponse>(null);

                // A new login replaces the token, so an older one stops working.
                user.Token = Guid.NewGuid().ToString("N");
                File.WriteAllText(UsersFile, JsonSerializer.Serialize(users, JsonOptions));
                return Task.FromResult(new Models.LoginResponse() { UserId = user.UserId, Token = user.Token });
            }
        }

        public Task<Models.UserProfile> GetUserProfileAsync(string username, long userId, string token, CancellationToken ct)
        {
            var user = FindUser(userId.ToString(), token);
            if (user == null || user.Username != username) return Task.FromResult<Models.UserProfile>(null);
            return Task.FromResult(new Models.UserProfile()
            {
                FullName = user.FullName,
                ProfilePicUrl = user.ProfilePicUrl,
                FollowerCount = user.FollowerCount
            });
        }

        public Task<string> PostAsync(string userId, string text, string token, CancellationToken ct)
        {
            return Task.FromResult(WritePost(userId, text, token, null));
        }

        public Task<string> PostImageAsync(string userId, string text, string token, Models.ImageUploadRequest request, CancellationToken ct)
        {
            if (request == null || !File.Exists(request.Path)) return Task.FromResult("");
            return Task.FromResult(WritePost(userId, text, token, request.Path));
        }

        private string WritePost(string userId, string text, string token, string imagePath)
        {
            if (FindUser(userId, token) == null) return "";

            string postId = Guid.NewGuid().ToString("N");
            string dir = Path.Combine(StoreDirectory, "posts");
            Directory.CreateDirectory(dir);
            string image = null;
            if (imagePath != null)
            {
                image = Path.Combine(dir, postId + Path.GetExtension(imagePath));
                File.Copy(imagePath, image);
            }
            var post = new Models.StoredPost() { Id = postId, UserId = userId, Text = text, Image = image };
            File.WriteAllText(Path.Combine(dir, postId + ".json"), JsonSerializer.Serialize(post, JsonOptions));
            return postId;
        }

        private static Models.StoredUser FindUser(string userId, string token)
        {
            lock (StoreLock)
            {
                return ReadUsers().FirstOrDefault(u => u.UserId == userId && !string.IsNullOrEmpty(token) && u.Token == token);
            }
        }

        private static List<Models.StoredUser> ReadUsers()
        {
            Directory.CreateDirectory(StoreDirectory);
            if (!File.Exists(UsersFile)) return new List<Models.StoredUser>();
            return JsonSerializer.Deserialize<List<Models.StoredUser>>(File.ReadAllText(UsersFile)) ?? new List<Models.StoredUser>();
        }
    }
}
