/*
 * Models and enums shared by the screens, ThreadsNet and SQLib. ScheduleModel and PostModel are
 * bound by the PostManager list templates, so their properties notify changes; each carries an ID
 * made at creation, which SQLib uses as the row key.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MDLib
{
    public enum TIME_TYPE { NONE, INTERVAL, SCHEDULE }

    public enum STATUS_TYPE { IDLE, SUCCESS, ERROR }

    public enum LICENSE_STATUS { IDLE, ACTIVATED, TRIAL, EXPIRED }

    public class AccountModel
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string UserID { get; set; } = "";
        public string Token { get; set; } = "";
        public string FullName { get; set; } = "";
        public string ProfilePicture { get; set; } = "";
        public int FollowersCount { get; set; }
        public int FollowingCount { get; set; }

        // アカウント一覧に表示される名前
        public override string ToString()
        {
            return Username;
        }
    }

    public class PostConfigModel
    {
        public TIME_TYPE TimeType { get; set; } = TIME_TYPE.NONE;
        public int IntervalMin { get; set; }
        public int IntervalMax { get; set; }
        public bool Loop { get; set; }
        public bool Shuff { get; set; }
    }

    public class LogModel
    {
        public string Time { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// Raises PropertyChanged for the list models.
    /// </summary>
    public abstract class NotifyModel : INotifyPropertyChanged
    {
        public string ID { get; set; } = Guid.NewGuid().ToString("N");
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class ScheduleModel : NotifyModel
    {
        private int index;
        private DateTime time;
        private bool isEditing;

        public int Index { get => index; set => Set(ref index, value); }
        public DateTime Time { get => time; set => Set(ref time, value); }
        public bool IsEditing { get => isEditing; set => Set(ref isEditing, value); }
    }

    public class PostModel : NotifyModel
    {
        private int index;
        private string text;
        private string medias;
        private bool isEditing;
        private STATUS_TYPE status = STATUS_TYPE.IDLE;

        public int Index { get => index; set => Set(ref index, value); }
        public string Text { get => text; set => Set(ref text, value); }
        public string Medias { get => medias; set => Set(ref medias, value); }
        public bool IsEditing { get => isEditing; set => Set(ref isEditing, value); }
        public STATUS_TYPE Status { get => status; set => Set(ref status, value); }
    }
}
