/*
 * STAND-IN: the models of the Threads.Api stand-in (see ThreadsApi.cs).
 */
namespace Threads.Api.Models
{
    public class ImageUploadRequest
    {
        public string Path { get; set; }
    }

    public class LoginResponse
    {
        public string UserId { get; set; }
        public string Token { get; set; }
    }

    public class UserProfile
    {
        public string FullName { get; set; }
        public string ProfilePicUrl { get; set; }
        public int FollowerCount { get; set; }
    }

    /// <summary>
    /// One user in users.json.
    /// </summary>
    public class StoredUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string UserId { get; set; }
        public string FullName { get; set; }
        public int FollowerCount { get; set; }
        public string ProfilePicUrl { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// One post written to posts/.
    /// </summary>
    public class StoredPost
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string Text { get; set; }
        public string Image { get; set; }
    }
}
