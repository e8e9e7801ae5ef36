using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using THRLib;
using Xunit;

namespace Tests
{
    public class ThreadsNetTests
    {
        private readonly string Store = Path.Combine(Path.GetTempPath(), "threads-" + Guid.NewGuid().ToString("N"));

        public ThreadsNetTests()
        {
            Directory.CreateDirectory(Store);
            Environment.SetEnvironmentVariable("THREADS_API_STUB_DIR", Store);
            File.WriteAllText(Path.Combine(Store, "users.json"),
                "[{\"Username\":\"alice\",\"Password\":\"secret\",\"UserId\":\"4242\",\"FullName\":\"Alice A\",\"FollowerCount\":12,\"ProfilePicUrl\":\"https://example.com/a.jpg\"}]");
        }

        [Fact]
        public async Task Login_KnownUserSignsIn_WrongPasswordIsRefused()
        {
            Assert.False(await new ThreadsNet() { Username = "alice", Password = "wrong" }.Login());

            var net = new ThreadsNet() { Username = "alice", Password = "secret" };
            Assert.True(await net.Login());
            Assert.Equal(("alice", "secret", "4242"), (net.Account.Username, net.Account.Password, net.Account.UserID));

            Assert.True(await net.UpdateProfile());
            Assert.Equal(("Alice A", "https://example.com/a.jpg", 12), (net.Account.FullName, net.Account.ProfilePicture, net.Account.FollowersCount));
        }

        [Fact]
        public async Task Posts_AreRecorded_AndAnOlderTokenFails()
        {
            var net = new ThreadsNet() { Username = "alice", Password = "secret" };
            Assert.True(await net.Login());
            string image = Path.Combine(Store, "photo.jpg");
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });

            string textId = await net.PostAsync("hello", null);
            string imageId = await net.PostAsync("with image", image);
            Assert.False(string.IsNullOrEmpty(textId));
            Assert.Contains("\"Text\": \"with image\"", File.ReadAllText(Path.Combine(Store, "posts", imageId + ".json")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Store, "posts", imageId + ".jpg")));
            Assert.Equal("", await net.PostAsync("missing image", image + ".gone"));

            // A later sign-in of the same user replaces the token.
            Assert.True(await new ThreadsNet() { Username = "alice", Password = "secret" }.Login());
            Assert.Equal("", await net.PostAsync("stale", null));
            Assert.False(await net.UpdateProfile());
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Store, "posts"), "*.json").Count());
        }
    }
}
