using MDLib;
using SQLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SqlTests
    {
        private readonly AccountModel Alice = new AccountModel() { Username = "alice", Password = "pw", UserID = "101", Token = "t1", FullName = "Alice", FollowersCount = 5 };
        private readonly AccountModel Bob = new AccountModel() { Username = "bob" };

        public SqlTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sqlib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Assert.True(SQL.Initialize(dir));
        }

        [Fact]
        public void Initialize_FailsWhereNoDatabaseCanBeMade()
        {
            Assert.False(SQL.Initialize(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing")));
            Assert.False(SQL.CheckAccountExist(Alice));
            Assert.Null(SQL.GetPostConfig(Alice));
        }

        [Fact]
        public void Accounts_RoundTrip()
        {
            Assert.False(SQL.CheckAccountExist(Alice));
            Assert.True(SQL.InsertAccount(Alice));
            Assert.True(SQL.InsertAccount(Bob));
            Alice.Token = "t2";
            Assert.True(SQL.UpdateAccount(Alice));

            SQL.ReadAccountsTable(out List<AccountModel> accounts);
            var saved = accounts.Single(a => a.Username == "alice");
            Assert.Equal(("pw", "101", "t2", "Alice", 5), (saved.Password, saved.UserID, saved.Token, saved.FullName, saved.FollowersCount));

            Assert.True(SQL.DeleteAccount(Alice));
            SQL.ReadAccountsTable(out accounts);
            Assert.Equal(new[] { "bob" }, accounts.Select(a => a.Username));
        }

        [Fact]
        public void PostConfig_RoundTrip()
        {
            Assert.Null(SQL.GetPostConfig(Alice));
            Assert.False(SQL.CheckPostConfigExist(Alice));
            Assert.True(SQL.InsertPostConfig(new PostConfigModel() { TimeType = TIME_TYPE.INTERVAL, IntervalMin = 3, IntervalMax = 7, Loop = true }, Alice));
            Assert.True(SQL.UpdatePostConfig(new PostConfigModel() { TimeType = TIME_TYPE.SCHEDULE, IntervalMin = 3, IntervalMax = 7, Shuff = true }, Alice));

            var config = SQL.GetPostConfig(Alice);
            Assert.Equal((TIME_TYPE.SCHEDULE, 3, 7, false, true), (config.TimeType, config.IntervalMin, config.IntervalMax, config.Loop, config.Shuff));
            Assert.Null(SQL.GetPostConfig(Bob));
        }

        [Fact]
        public void Schedules_AreKeyedByIdForOneAccount()
        {
            var first = new ScheduleModel() { Time = DateTime.Today.AddHours(9).AddMinutes(30) };
            var second = new ScheduleModel() { Time = DateTime.Today.AddHours(18) };
            Assert.True(SQL.InsertSchedule(first, Alice));
            Assert.True(SQL.InsertSchedule(second, Alice));
            first.Time = DateTime.Today.AddHours(10).AddMinutes(15);
            Assert.True(SQL.UpdateSchedule(first, Alice));
            Assert.True(SQL.DeleteSchedule(second, Alice));

            var schedules = new List<ScheduleModel>();
            SQL.ReadSchedulesTable(ref schedules, Alice);
            Assert.Equal(first.ID, Assert.Single(schedules).ID);
            Assert.Equal(new TimeSpan(10, 15, 0), schedules[0].Time.TimeOfDay);
            Assert.True(SQL.CheckScheduleExist(first, Alice));
            Assert.False(SQL.CheckScheduleExist(first, Bob));
        }

        [Fact]
        public void Posts_KeepTheirOrderAndTheirAccount()
        {
            var imported = Enumerable.Range(1, 5).Select(i => new PostModel() { Text = "post " + i, Medias = i == 2 ? "b.jpg" : null }).ToList();
            Assert.True(SQL.InsertPosts(imported, Alice));
            var single = new PostModel() { Text = "bob's" };
            Assert.True(SQL.InsertPost(single, Bob));

            imported[2].Text = "edited";
            Assert.True(SQL.UpdatePost(imported[2], Alice));
            Assert.True(SQL.DeletePost(imported[0], Alice));
            Assert.False(SQL.CheckPostExist(single, Alice));

            var posts = new List<PostModel>();
            SQL.ReadPostsTable(ref posts, Alice);
            Assert.Equal(new[] { "post 2", "edited", "post 4", "post 5" }, posts.Select(p => p.Text));
            Assert.Equal("b.jpg", posts[0].Medias);

            Assert.True(SQL.DeleteAllPosts(Alice));
            posts.Clear();
            SQL.ReadPostsTable(ref posts, Alice);
            Assert.Empty(posts);
            SQL.ReadPostsTable(ref posts, Bob);
            Assert.Equal("bob's", Assert.Single(posts).Text);
        }
    }
}
