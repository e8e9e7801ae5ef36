/*
 * Runs the posting job and mirrors UCPost edits into the database. UCPost.ActionTimer drives
 * PostTimer_Elapsed. While UCPost.IsRunning, that handler picks an idle post that is not being
 * edited, sends it through HandlePost and re-arms the timer for the chosen time mode. HandlePost
 * resizes any image into the temp folder before ThreadsNet uploads it. The save handlers write
 * each change for ThreadsNet.Account, and UCPost_IsRunningChanged starts or stops the job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using Imaging = System.Drawing.Imaging;
using System.Windows;
using CFLib;
using MDLib;
using SQLib;
using THRLib;
using UTLib;

namespace UILib
{
    public partial class BaseFrame
    {
		private string TempImageDir = "tmp";

		private void InitPost()
		{
			TempImageDir = Path.Combine(WorkDirectory, "tmp");
			UCPost.Initialize();

			UCPost.ConfigUpdated += UCPost_ConfigUpdated;
			UCPost.ScheduleUpdated += UCPost_ScheduleUpdated;
			UCPost.ScheduleDeleted += UCPost_ScheduleDeleted;
			UCPost.PostUpdated += UCPost_PostUpdated;
			UCPost.PostDeleted += UCPost_PostDeleted;
			UCPost.PostImported += UCPost_PostImported;
			UCPost.PostsDeleted += UCPost_PostsDeleted;
			UCPost.IsRunningChanged += UCPost_IsRunningChanged;

			// Posting happens only through this handler, which re-arms ActionTimer itself after
			// each run.
			UCPost.ActionTimer.Elapsed += PostTimer_Elapsed;
		}

		#region Handle posts
		private async void PostTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (!UCPost.IsRunning) {
				return;
			}

			// Handle schedule
			DateTime currentTime = DateTime.Now;
			// Outside schedule mode every tick posts. In schedule mode a tick posts only if a
			// non-editing schedule matches the current hour and minute; seconds and date are
			// ignored. The lists are read on the UI thread, where they are changed.
			if (UCPost.Config.TimeType != TIME_TYPE.SCHEDULE || Dispatcher.Invoke(() => UCPost.SchedulesList.Count(s => !s.IsEditing && s.Time.Hour == currentTime.Hour && s.Time.Minute == currentTime.Minute)) > 0) {
				IEnumerable<PostModel> posts = Dispatcher.Invoke(() => UCPost.PostsList.Where(t => !t.IsEditing && t.Status == STATUS_TYPE.IDLE).ToList());

				if (posts.Count() == 0) {
					// With Loop on, every non-editing post is reset to IDLE and the query runs
					// again. With Loop off, the job stops once all posts are used.
					if (UCPost.Config.Loop) {
						Dispatcher.Invoke(new Action(() => {
							// Set IDLE status to posts
							foreach (var item in UCPost.PostsList.Where(t => !t.IsEditing)) {
								item.Status = STATUS_TYPE.IDLE;
							}
						}));

						posts = Dispatcher.Invoke(() => UCPost.PostsList.Where(t => !t.IsEditing && t.Status == STATUS_TYPE.IDLE).ToList());
					} else {
						UCPost.UpdateUIByRunning(false);
						return;
					}
				}

				// Loop on with every post being edited leaves none to post, so the job stops.
				if (posts.Count() == 0) {
					UCPost.UpdateUIByRunning(false);
					return;
				}

				PostModel post = UCPost.Config.Shuff ? posts.ElementAt(Utilities.Random(0, posts.Count() - 1)) : posts.First();
				await HandlePost(post);
			}

			if (!UCPost.IsRunning) {
				return;
			}

			// Handle post
			if (Dispatcher.Invoke(() => UCPost.PostsList.Count(t => !t.IsEditing && t.Status == STATUS_TYPE.IDLE)) > 0 || UCPost.Config.Loop) {
				if (UCPost.Config.TimeType == TIME_TYPE.INTERVAL) {
					// Config minutes are turned into ms, so a random draw of 7 from a 5–10 range
					// gives 420,000 ms.
					UCPost.ActionTimer.Interval = Utilities.Random(UCPost.Config.IntervalMin, UCPost.Config.IntervalMax) * 60 * 1000; //m -> ms
				} else if (UCPost.Config.TimeType == TIME_TYPE.SCHEDULE) {
					DateTime now = DateTime.Now;
					// Aligns to the next whole minute: at 10:15:42.3 the next tick is 10:16:00,
					// 17,700 ms away.
					DateTime nextExecution = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddMinutes(1);

					UCPost.ActionTimer.Interval = (nextExecution - now).TotalMilliseconds;
				} else {
					UCPost.UpdateUIByRunning(false);
					return;
				}

				UCPost.ActionTimer.Start();
				return;
			}

			UCPost.UpdateUIByRunning(false);
		}

		private async Task HandlePost(PostModel post)
		{
			string imagePath = post.Medias;
			if (!string.IsNullOrEmpty(imagePath)) {
				// A failed resize returns null, and a file that can't be opened as an image throws,
				// so either way imagePath is passed on as null after the log line.
				try {
					imagePath = ResizeImage(imagePath);
				} catch (Exception ex) {
					LOG.AppendLog($"{post.Medias} - {ex.Message}");
					imagePath = null;
				}
				if (string.IsNullOrEmpty(imagePath)) {
					UCPost.AddLog($"[{post.Index}] 画像のサイズ変更に失敗しました");
				}
			}

			string result = await ThreadsNet.PostAsync(post.Text, imagePath);
			// An empty returned string is logged as a failure and marks ERROR; any other string is
			// logged as is and marks SUCCESS.
			if (string.IsNullOrEmpty(result)) {
				UCPost.AddLog($"[{post.Index}] Threads.net に投稿できません。");
				Dispatcher.Invoke(new Action(() => {
					post.Status = STATUS_TYPE.ERROR;
				}));
			} else {
				UCPost.AddLog($"[{post.Index}] {result}");
				Dispatcher.Invoke(new Action(() => {
					post.Status = STATUS_TYPE.SUCCESS;
				}));
			}
		}

		private string ResizeImage(string filePath, bool needToFill = true)
		{
			// Disposed on return, which frees the source file.
			using Drawing.Image image = Drawing.Image.FromFile(filePath);
			int srcWidth = image.Width, srcHeight = image.Height;
			int destWidth = image.Width, destHeight = image.Height;
			var ratio = (double)destHeight / destWidth;
			// The height-to-width ratio is clamped between 0.524074074074074 and 1.25 and the
			// width to 320–1080; the height then follows from both.
			if (ratio < 0.524074074074074) { ratio = 0.524074074074074; } else if (ratio > 1.25) { ratio = 1.25; }
			if (destWidth > 1080) {
				destWidth = 1080;
			} else if (destWidth < 320) {
				destWidth = 320;
			}
			destHeight = (int)(destWidth * ratio);
			// The file is returned unchanged only when no size change is needed and its extension
			// is .jpg in any case; .jpeg and other formats are re-encoded.
			if (destWidth == srcWidth && destHeight == srcHeight && Path.GetExtension(filePath).ToLower() == ".jpg") {
				return filePath;
			}

			int srcX = 0, srcY = 0;
			double destX = 0, destY = 0;
			var nPercentW = (double)destWidth / srcWidth;
			var nPercentH = (double)destHeight / srcHeight;
			double nPercent;
			// Fill mode scales by the larger factor and centres the image, cropping overflow
			// through negative offsets. Fit mode scales by the smaller factor with no offset.
			if (!needToFill) {
				nPercent = Math.Min(nPercentH, nPercentW);
			} else {
				nPercent = Math.Max(nPercentH, nPercentW);
				destY = (destHeight - srcHeight * nPercent) / 2;
				destX = (destWidth - srcWidth * nPercent) / 2;
			}

			// Images are never enlarged. A 200×200 source gets a 320×320 target; its factor of 1.6
			// is capped to 1, the offsets stay 0 and the canvas is 200×200.
			if (nPercent > 1) {
				// The fill offsets were taken at the uncapped factor, so they shrink with it.
				destX /= nPercent;
				destY /= nPercent;
				nPercent = 1;
			}

			int destSideWidth = (int)Math.Round(srcWidth * nPercent);
			int destSideHeight = (int)Math.Round(srcHeight * nPercent);

			Drawing.Bitmap bmPhoto;
			try {
				// The canvas is the scaled image plus twice each offset. For 400×800 the target is
				// 400×500, the factor 1 and destY −150, so the canvas is 400×500 and the image is
				// drawn 150 px up, cropping the top and bottom.
				bmPhoto = new Drawing.Bitmap(destSideWidth + (int)Math.Round(2 * destX), destSideHeight + (int)Math.Round(2 * destY));
			} catch (Exception ex) {
				LOG.AppendLog($"destWidth:{destSideWidth}, destX:{destX}, destHeight:{destSideHeight}, destY:{destY}, Width:{destWidth}, Height:{destHeight} - {ex.Message}");
				return null;
			}

			string imageName = Path.GetFileNameWithoutExtension(filePath);
			// The output name depends only on the source file name, so two sources with the same
			// name share one temp file.
			string resizePath = Path.Combine(TempImageDir, imageName + "_resize.jpg");

			using (bmPhoto)
			using (Drawing.Graphics grPhoto = Drawing.Graphics.FromImage(bmPhoto)) {
				grPhoto.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
				grPhoto.CompositingQuality = Drawing2D.CompositingQuality.HighQuality;
				grPhoto.SmoothingMode = Drawing2D.SmoothingMode.HighQuality;

				Drawing.Rectangle toRect = new((int)Math.Round(destX), (int)Math.Round(destY), destSideWidth, destSideHeight);
				Drawing.Rectangle fromRect = new(srcX, srcY, srcWidth, srcHeight);
				grPhoto.DrawImage(image, toRect, fromRect, Drawing.GraphicsUnit.Pixel);

				Directory.CreateDirectory(Path.GetDirectoryName(resizePath));
				bmPhoto.Save(resizePath, Imaging.ImageFormat.Jpeg);
			}

			return resizePath;
		}
		#endregion

		#region Save posts to DB
		private void UCPost_ConfigUpdated(object sender, EventArgs e)
		{
			new Thread(new ThreadStart(() => {
				// Each save handler runs an existence check and then an update or insert on its
				// own thread, for whatever account ThreadsNet holds when it runs.
				if (SQL.CheckPostConfigExist(ThreadsNet.Account)) {
					SQL.UpdatePostConfig(UCPost.Config, ThreadsNet.Account);
				} else {
					SQL.InsertPostConfig(UCPost.Config, ThreadsNet.Account);
				}
			})).Start();
		}

		private void UCPost_ScheduleUpdated(object sender, ScheduleModel e)
		{
			new Thread(new ThreadStart(() => {
				if (SQL.CheckScheduleExist(e, ThreadsNet.Account)) {
					SQL.UpdateSchedule(e, ThreadsNet.Account);
				} else {
					SQL.InsertSchedule(e, ThreadsNet.Account);
				}
			})).Start();
		}

		private void UCPost_ScheduleDeleted(object sender, ScheduleModel e)
		{
			new Thread(new ThreadStart(() => {
				if (SQL.CheckScheduleExist(e, ThreadsNet.Account)) {
					SQL.DeleteSchedule(e, ThreadsNet.Account);
				}
			})).Start();
		}

		private void UCPost_PostUpdated(object sender, PostModel e)
		{
			new Thread(new ThreadStart(() => {
				if (SQL.CheckPostExist(e, ThreadsNet.Account)) {
					SQL.UpdatePost(e, ThreadsNet.Account);
				} else {
					SQL.InsertPost(e, ThreadsNet.Account);
				}
			})).Start();
		}

		private void UCPost_PostDeleted(object sender, PostModel e)
		{
			new Thread(new ThreadStart(() => {
				if (SQL.CheckPostExist(e, ThreadsNet.Account)) {
					SQL.DeletePost(e, ThreadsNet.Account);
				}
			})).Start();
		}

		private void UCPost_PostImported(object sender, EventArgs e)
		{
			// Unlike the other handlers, this one runs on the caller's thread. The list is copied
			// on the UI thread before the bulk insert, and an empty list leaves the table empty.
			SQL.DeleteAllPosts(ThreadsNet.Account);

			List<PostModel> posts = new();
			Dispatcher.Invoke(new Action(() => {
				posts.AddRange(UCPost.PostsList);
			}));

			if (posts.Count > 0) {
				SQL.InsertPosts(posts, ThreadsNet.Account);
			}
		}

		private void UCPost_PostsDeleted(object sender, EventArgs e)
		{
			new Thread(new ThreadStart(() => {
				SQL.DeleteAllPosts(ThreadsNet.Account);
			})).Start();
		}

		private void UCPost_IsRunningChanged(object sender, EventArgs e)
		{
			UpdateAccountByRunning();

			// Starting without a token shows a message and turns running back off.
			if (UCPost.IsRunning && string.IsNullOrEmpty(ThreadsNet.Account.Token)) {
				MessageBox.Show("Threadsアカウントにログインしてください。", REG.Settings.AppDisplay);
				UCPost.UpdateUIByRunning(false);
				return;
			}

			if (UCPost.IsRunning) {
				// When starting with nothing idle, every post, editing or not, is reset to IDLE.
				if (UCPost.PostsList.Count(p => !p.IsEditing && p.Status == STATUS_TYPE.IDLE) == 0) {
					Dispatcher.Invoke(new Action(() => {
						foreach (var item in UCPost.PostsList) {
							item.Status = STATUS_TYPE.IDLE;
						}
					}));
				}
			}

			// 100 ms makes the first tick come almost at once, and Enabled follows IsRunning, so
			// stopping the job also stops the timer.
			UCPost.ActionTimer.Interval = 100;
			UCPost.ActionTimer.Enabled = UCPost.IsRunning;
		}
		#endregion
	}
}
