/*
 * Drives a post-scheduling panel. The user picks either a random interval range or a list of daily
 * HH:mm schedules, edits a post list and starts or stops a run, and every change is reported to
 * the host through events rather than acted on here. Schedules and posts live in
 * ObservableCollections that Initialize binds to the two ListViews, and each item's IsEditing flag
 * chooses which template controls are visible. The host calls UpdateConfig to copy Config into the
 * controls. CSV import, CSV export and bulk confirm run on their own threads and route collection
 * and flag changes through the Dispatcher.
 */
using CFLib;
using CSVLib;
using MDLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Timers;
using UTLib;

namespace UILib
{
	public partial class PostManager : UserControl
	{
		#region 定数変数

		/// <summary>
		/// Holds the last value passed to UpdateUIByRunning; BtnRun_Click reads it to decide
		/// whether a click starts or stops a run.
		/// </summary>
		public bool IsRunning = false;

		/// <summary>
		/// Holds the time mode, the interval range and the loop and shuffle flags; the click
		/// handlers write it and raise ConfigUpdated, and UpdateConfig copies it back into the
		/// controls.
		/// </summary>
		public PostConfigModel Config = new PostConfigModel();

		/// <summary>
		/// Each ScheduleModel has a 1-based Index that the add and delete handlers keep equal to
		/// its position in the list.
		/// </summary>
		public ObservableCollection<ScheduleModel> SchedulesList = new ObservableCollection<ScheduleModel>();

		/// <summary>
		/// Follows the same 1-based Index rule as SchedulesList; it is changed on the UI thread,
		/// and through the Dispatcher from the import thread.
		/// </summary>
		public ObservableCollection<PostModel> PostsList = new ObservableCollection<PostModel>();

		/// <summary>
		/// With AutoReset false, the timer fires once, 100 ms after each Start, and must be started
		/// again to fire again.
		/// </summary>
		public System.Timers.Timer ActionTimer = new System.Timers.Timer()
		{
			Interval = 100,
			AutoReset = false
		};

		#endregion

		#region イベント

		/// <summary>
		/// Raised after Config is changed by a mode, loop or shuffle click, or after SaveSettings
		/// accepts the settings.
		/// </summary>
		public event EventHandler ConfigUpdated;
		public event EventHandler<ScheduleModel> ScheduleUpdated;
		public event EventHandler<ScheduleModel> ScheduleDeleted;
		public event EventHandler<PostModel> PostUpdated;
		public event EventHandler<PostModel> PostDeleted;
		public event EventHandler PostImported;
		public event EventHandler PostsDeleted;
		public event EventHandler IsRunningChanged;

		#endregion

		public PostManager()
		{
			InitializeComponent();
		}

		#region メソッド

		/// <summary>
		/// 初期処理
		/// </summary>
		public void Initialize()
		{
			// Dispatcher.Invoke lets the host call this from any thread; the lists appear in the
			// ListViews only once ItemsSource is bound here.
			this.Dispatcher.Invoke(() =>
			{
				// スケジュールリストをセット
				LsvScheduleList.ItemsSource = SchedulesList;

				// 投稿リストをセット
				LsvPostsList.ItemsSource = PostsList;
			});
		}

		/// <summary>
		/// 設定値を更新し、UIに設定する
		/// </summary>
		public void UpdateConfig(bool isAuthenticated)
		{
			this.Dispatcher.Invoke(() =>
			{
				// 各ボタンの有効化を変更
				{
					// Authentication alone decides these three grids here, while UpdateUIByRunning
					// also sets GrdMode, so whichever call runs last decides GrdMode.
					GrdSchedule.IsEnabled = isAuthenticated;
					GrdMode.IsEnabled = isAuthenticated;
					GrdPostControl.IsEnabled = isAuthenticated;
				}

				// 投稿時間の形式設定
				RdbInterval.IsChecked = Config.TimeType == TIME_TYPE.INTERVAL;
				// When TimeType is NONE, both radio buttons end up unchecked.
				RdbSchedule.IsChecked = Config.TimeType == TIME_TYPE.SCHEDULE;

				// 投稿間隔を設定
				TbxIntervalMin.Text = Config.IntervalMin.ToString();

				// 投稿間隔を設定
				TbxIntervalMax.Text = Config.IntervalMax.ToString();

				// ループの状態を設定
				ChbLoop.IsChecked = Config.Loop;

				// シャッフルの状態を設定
				ChbShuff.IsChecked = Config.Shuff;
			});
		}

		/// <summary>
		/// 実行状態によってUIを更新
		/// </summary>
		/// <param name="isRunning"></param>
		public void UpdateUIByRunning(bool isRunning)
		{
			// Set before the UI update and the event, so IsRunningChanged handlers already see the
			// new value.
			IsRunning = isRunning;

			this.Dispatcher.Invoke(() =>
			{
				// 「実行」ボタンの見た目を変更
				BtnRun.Content = isRunning ? "◼ 停止" : "▶ スタート";
				BtnRun.Background = isRunning ? Brushes.Red : Brushes.LimeGreen;

				// 「プロセスバー」の実行状態を変更
				PgbProcess.IsIndeterminate = isRunning;

				// 実行状態によってボタンの操作状態を変更（上から順に）
				{
					// A run locks the time settings, the mode and all post editing;
					// BtnExportPosts, BtnRun and GrdSchedule are left as they were.
					GrdTime.IsEnabled = !isRunning;
					GrdMode.IsEnabled = !isRunning;
					BtnAddPosts.IsEnabled = !isRunning;
					BtnAddPost.IsEnabled = !isRunning;
					BtnImportPosts.IsEnabled = !isRunning;
					BtnEditPosts.IsEnabled = !isRunning;
					BtnConfirmPosts.IsEnabled = !isRunning;
					BtnDeletePosts.IsEnabled = !isRunning;
					LsvPostsList.IsEnabled = !isRunning;
				}
			});

			// 実行状態の更新イベントを発生
			IsRunningChanged?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// 履歴を追加
		/// </summary>
		/// <param name="history"></param>
		public void AddLog(string history)
		{
			// 履歴を追加
			UCLog.AddLog(history);
		}

		/// <summary>
		/// 設定値を保存
		/// </summary>
		/// <param name="error"></param>
		/// <returns></returns>
		private bool SaveSettings(out string error)
		{
			// Validates the selected mode before a run starts; on any failure it returns false
			// with a message and leaves the interval values in Config unchanged.
			if (Config.TimeType == TIME_TYPE.INTERVAL)
			{
				// 指定時間を保存
				int min, max;
				// Both boxes must parse, min must be at least 1 and min must not exceed max: "5"
				// and "3" fail, "3" and "3" pass, and "0" fails.
				if ((!int.TryParse(TbxIntervalMin.Text, out min)) ||
					(!int.TryParse(TbxIntervalMax.Text, out max)) ||
					(min <= 0) || (min > max))
				{
					error = "間隔が無効です";
					return false;
				}
				Config.IntervalMin = min;
				Config.IntervalMax = max;

				// 設定値のイベントを発生
				ConfigUpdated?.Invoke(this, new EventArgs());
			}
			else if (Config.TimeType == TIME_TYPE.SCHEDULE)
			{
				// スケジュールリストを保存
				{
					// Schedules still being edited do not count, so two rows that are both
					// unconfirmed fail this check.
					if (SchedulesList.Count(s => !s.IsEditing) == 0)
					{
						error = "スケジュールはありません";
						return false;
					}
				}
			}
			else
			{
				// Reached when TimeType is NONE, that is, when neither radio button is checked.
				error = "「ランダムな間隔」または「スケジュール」を選択してください";
				return false;
			}

			// 設定値のイベントを発生
			ConfigUpdated?.Invoke(this, new EventArgs());

			error = "";
			return true;
		}

		/// <summary>
		/// 投稿をインポート
		/// </summary>
		/// <param name="fileName"></param>
		private void ImportPosts(string fileName)
		{
			// The clear finishes on the UI thread before any row is read, so an import always
			// replaces the list and never appends to it.
			this.Dispatcher.Invoke(() =>
			{
				PostsList.Clear();
			});

			// A file that can't be read is only logged, as a failed export is, and the import stops.
			List<string[]> data;
			try
			{
				data = CSV.ReadFromFile(fileName, true, "UTF-8");
			}
			catch (Exception ex)
			{
				// エラー出力
				AddLog("データのインポートに失敗しました - " + ex.Message);
				LOG.AppendLog("Failed to import data - " + ex.Message);
				return;
			}
			foreach (var values in data)
			{
				// Rows with fewer than two columns and rows with empty text are dropped, and
				// columns after the second are ignored.
				if (values.Length >= 2)
				{
					string text = values[0],
						   medias = values[1];

					if (!string.IsNullOrEmpty(text))
					{
						// Index comes from the current count, so dropped rows leave no gaps: a bad
						// row followed by three good ones gives Index 1, 2 and 3.
						var post = new PostModel()
						{
							Index = PostsList.Count + 1,
							Text = text,
							Medias = medias
						};

						// UIにインポート
						this.Dispatcher.Invoke(() =>
						{
							PostsList.Add(post);
						});

						// Pauses at least 1 ms after each added row, so the import of a large file
						// takes at least that many milliseconds.
						Thread.Sleep(1);
					}
				}
			}

			// Raised on the import thread, not on the UI thread.
			PostImported?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// 投稿をエクスポート
		/// </summary>
		/// <param name="filePath"></param>
		private void ExportPosts(string filePath)
		{
			// The column order, text then media, matches the order ImportPosts reads.
			// The posts are copied on the UI thread, so a change to the list meanwhile can't break
			// the loop.
			List<string> lines = new List<string> { "テキスト,メディア" };
			foreach (var post in this.Dispatcher.Invoke(() => PostsList.ToList()))
			{
				List<string> values = new List<string>
				{
					post.Text.ToCsvValue(),
					post.Medias.ToCsvValue()
				};
				lines.Add(string.Join(",", values));
			}

			// A failed write is only logged; no error reaches the caller or a dialog.
			try
			{
				File.WriteAllLines(filePath, lines, System.Text.Encoding.UTF8);
			}
			catch (Exception ex)
			{
				// エラー出力
				AddLog("データのエクスポートに失敗しました - " + ex.Message);
				LOG.AppendLog("Failed to export data - " + ex.Message);
			}
		}

		#endregion

		#region 共通関数

		/// <summary>
		/// 「間隔」または「スケジュール」を切り替え
		/// </summary>
		private void RdbTimeType_Click(object sender, RoutedEventArgs e)
		{
			// 投稿時間の形式を切り替え
			Config.TimeType = RdbInterval.IsChecked == true ? TIME_TYPE.INTERVAL :
							       RdbSchedule.IsChecked == true ? TIME_TYPE.SCHEDULE : TIME_TYPE.NONE;

			// 設定値のイベントを発生
			ConfigUpdated?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// スケジュールを追加
		/// </summary>
		private void BtnAddSchedule_Click(object sender, RoutedEventArgs e)
		{
			// A new schedule opens in edit mode with the next Index; its Time keeps
			// ScheduleModel's default until the user edits it.
			SchedulesList.Add(new ScheduleModel()
			{
				Index = SchedulesList.Count + 1,
				IsEditing = true
			});
		}

		/// <summary>
		/// スケジュールを編集
		/// </summary>
		private void BtnEditSchedule_Click(object sender, RoutedEventArgs e)
		{
			// Row buttons get their item through the DataContext that the ListView template sets.
			var schedule = (sender as Button).DataContext as ScheduleModel;
			schedule.IsEditing = true;
		}

		/// <summary>
		/// スケジュールを反映
		/// </summary>
		private void BtnConfirmSchedule_Click(object sender, RoutedEventArgs e)
		{
			var schedule = (sender as Button).DataContext as ScheduleModel;
			// Only confirmed schedules are compared, by hour and minute; the row being confirmed
			// is still editing, so it never matches itself. Confirming 09:30 while a confirmed
			// 09:30 exists is refused, and the row stays editable.
			if (SchedulesList.Count(s => (!s.IsEditing) && (s.Time.Hour == schedule.Time.Hour) && (s.Time.Minute == schedule.Time.Minute)) > 0)
			{
				MessageBox.Show("スケジュールはすでに存在します");
				return;
			}
			schedule.IsEditing = false;
			ScheduleUpdated?.Invoke(this, schedule);
		}

		/// <summary>
		/// スケジュールを削除
		/// </summary>
		private void BtnDeleteSchedule_Click(object sender, RoutedEventArgs e)
		{
			var schedule = (sender as Button).DataContext as ScheduleModel;
			SchedulesList.Remove(schedule);
			// Renumbers the items after the removed one, which relies on Index equalling position:
			// removing Index 2 of 4 runs i from 1 to 2 and turns the old Index 3 and 4 into 2 and
			// 3.
			for (var i = schedule.Index - 1; i < SchedulesList.Count; i++)
			{
				SchedulesList[i].Index--;
			}
			ScheduleDeleted?.Invoke(this, schedule);
		}

		/// <summary>
		/// 「ランダム順」を切り換え
		/// </summary>
		private void ChbShuff_Click(object sender, RoutedEventArgs e)
		{
			// ランダム順の状態を設定
			Config.Shuff = ChbShuff.IsChecked == true;

			// 設定値のイベントを発生
			ConfigUpdated?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// 「ループ実行」を切り換え
		/// </summary>
		private void ChbLoop_Click(object sender, RoutedEventArgs e)
		{
			// ループの状態を設定
			Config.Loop = ChbLoop.IsChecked == true;

			// 設定値のイベントを発生
			ConfigUpdated?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// メディア投稿を追加
		/// </summary>
		private void BtnAddPosts_Click(object sender, RoutedEventArgs e)
		{
			// ダイアログを表示
			var ofd = new OpenFileDialog()
			{
				Title = REG.Settings.AppDisplay,
				Filter = $"Media files ({EXTENSIONS.FILTER}) | {EXTENSIONS.FILTER}",
				Multiselect = true
			};
			// Each selected file becomes its own post, with empty text, in edit mode.
			if (ofd.ShowDialog() == true)
			{
				foreach (var file in ofd.FileNames)
				{
					PostsList.Add(new PostModel()
					{
						Index = PostsList.Count + 1,
						Medias = file,
						IsEditing = true
					});
				}
			}
		}

		/// <summary>
		/// 投稿を追加
		/// </summary>
		private void BtnAddPost_Click(object sender, RoutedEventArgs e)
		{
			PostsList.Add(new PostModel()
			{
				Index = PostsList.Count + 1,
				IsEditing = true
			});
		}

		/// <summary>
		/// CSVで投稿をインポート
		/// </summary>
		private void BtnImportPosts_Click(object sender, RoutedEventArgs e)
		{
			// 注意ダイアログを表示
			if (PostsList.Count > 0)
			{
				// No is the default, so pressing Enter keeps the current list.
				var result = MessageBox.Show("現在の投稿リストは削除されます。 続けますか？", REG.Settings.AppDisplay, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
				if (result != MessageBoxResult.Yes)
				{
					return;
				}
			}

			// ダイアログを表示
			var ofd = new OpenFileDialog()
			{
				Title = REG.Settings.AppDisplay,
				Filter = "CSV ファイル（* .csv）|*.csv"
			};
			if (ofd.ShowDialog() != true)
			{
				return;
			}

			var path = ofd.FileName;
			// The path is read on the UI thread before the worker starts, so the worker never
			// touches the dialog.
			var thread = new Thread(() =>
			{
				ImportPosts(path);
			});
			thread.Start();
		}

		/// <summary>
		/// CSVで投稿をエクスポート
		/// </summary>
		private void BtnExportPosts_Click(object sender, RoutedEventArgs e)
		{
			// ダイアログを表示
			var sfd = new SaveFileDialog()
			{
				Title = REG.Settings.AppDisplay,
				Filter = "CSV ファイル（* .csv）|*.csv",
				FileName = REG.Settings.AppName
			};
			if (sfd.ShowDialog() != true)
			{
				return;
			}

			var path = sfd.FileName;
			var thread = new Thread(() =>
			{
				ExportPosts(path);
			});
			thread.Start();
		}

		/// <summary>
		/// すべての投稿を編集
		/// </summary>
		private void BtnEditPosts_Click(object sender, RoutedEventArgs e)
		{
			foreach (var post in PostsList)
			{
				post.IsEditing = true;
				// Reopening a post for editing also resets its Status to IDLE.
				post.Status = STATUS_TYPE.IDLE;
			}
		}

		/// <summary>
		/// すべての投稿を反映
		/// </summary>
		private void BtnConfirmPosts_Click(object sender, RoutedEventArgs e)
		{
			var thread = new Thread(() =>
			{
				// Loops over a copy taken on the UI thread, as the export does.
				foreach (var post in this.Dispatcher.Invoke(() => PostsList.ToList()))
				{
					// Posts with empty text stay in edit mode and raise no PostUpdated; each
					// PostUpdated is raised on the worker thread.
					if (!string.IsNullOrEmpty(post.Text)) // 投稿本文が空の場合は除外
					{
						// IsEditing drives bound styles, so it is changed on the UI thread.
						this.Dispatcher.Invoke(() =>
						{
							post.IsEditing = false;
						});
						PostUpdated?.Invoke(this, post);
					}
				}
			});
			thread.Start();
		}

		/// <summary>
		/// すべての投稿を削除
		/// </summary>
		private void BtnDeletePosts_Click(object sender, RoutedEventArgs e)
		{
			// リストが空の場合は何もしない
			if (PostsList.Count == 0)
			{
				return;
			}

			// 注意ダイアログを表示
			var result = MessageBox.Show("現在の投稿リストは削除されます。よろしいですか？", REG.Settings.AppDisplay, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
			if (result != MessageBoxResult.Yes)
			{
				return;
			}

			PostsList.Clear();
			// Handlers receive null rather than EventArgs.
			PostsDeleted?.Invoke(this, null);
		}

		/// <summary>
		/// 実行、停止を切り替え
		/// </summary>
		private void BtnRun_Click(object sender, RoutedEventArgs e)
		{
			// 未実行の場合はチェック
			if (!IsRunning)
			{
				// リストが空の場合はエラー
				if (PostsList.Count == 0)
				{
					// Only starting checks for posts and valid settings; stopping always goes
					// through.
					MessageBox.Show("投稿リストは空です。", REG.Settings.AppDisplay);
					return;
				}

				// 各値を保存
				string error;
				if (!SaveSettings(out error))
				{
					MessageBox.Show(error);
					return;
				}
			}

			// 実行状態によってUIを更新し、実行状態の更新イベントを発生
			UpdateUIByRunning(!IsRunning);
		}

		#endregion

		#region 投稿関数

		/// <summary>
		/// 投稿のメディアを選択
		/// </summary>
		private void BtnSelectPostMedias_Click(object sender, RoutedEventArgs e)
		{
			var post = (sender as Button).DataContext as PostModel;

			// ダイアログを表示
			OpenFileDialog ofd = new OpenFileDialog()
			{
				Title = REG.Settings.AppDisplay,
				Filter = $"画像 ({EXTENSIONS.FILTER}) | {EXTENSIONS.FILTER}"
			};
			if (ofd.ShowDialog() == true)
			{
				// Replaces Medias with one file path, since this dialog allows only one selection.
				post.Medias = ofd.FileName;
			}
		}

		/// <summary>
		/// 投稿を編集
		/// </summary>
		private void BtnEditPost_Click(object sender, RoutedEventArgs e)
		{
			// 編集できるように変更
			var post = (sender as Button).DataContext as PostModel;
			post.IsEditing = true;
			post.Status = STATUS_TYPE.IDLE;
		}

		/// <summary>
		/// 投稿を反映
		/// </summary>
		private void BtnConfirmPost_Click(object sender, RoutedEventArgs e)
		{
			// 編集ロックと更新
			var post = (sender as Button).DataContext as PostModel;
			// Empty text blocks the confirm and shows a message, unlike the bulk confirm, which
			// skips such posts without a message.
			if (string.IsNullOrEmpty(post.Text))
			{
				MessageBox.Show("キャプションを入力してください", REG.Settings.AppDisplay);
				return;
			}
			post.IsEditing = false;
			PostUpdated?.Invoke(this, post);
		}

		/// <summary>
		/// 投稿を削除
		/// </summary>
		private void BtnDeletePost_Click(object sender, RoutedEventArgs e)
		{
			// リストから削除し、インデックスを再振り
			var post = (sender as Button).DataContext as PostModel;
			PostsList.Remove(post);
			// Uses the same renumbering as schedule deletion: every later post moves down by one.
			for (var i = post.Index - 1; i < PostsList.Count; i++)
			{
				PostsList[i].Index--;
			}

			PostDeleted?.Invoke(this, post);
		}

		/// <summary>
		/// すべての投稿に一括反映
		/// </summary>
		private void BtnCopyCaption_Click(object sender, RoutedEventArgs e)
		{
			// 注意ダイアログを表示
			var result = MessageBox.Show("この投稿本文が全ての投稿に一括反映されます。よろしいですか？", REG.Settings.AppDisplay, MessageBoxButton.YesNo, MessageBoxImage.Question);
			if (result != MessageBoxResult.Yes)
			{
				return;
			}

			// Copies this row's text to every post in edit mode, this row included; confirmed
			// posts keep their own text.
			var source = (sender as Button).DataContext as PostModel;
			foreach (var post in PostsList.Where(p => p.IsEditing))
			{
				post.Text = source.Text;
			}
		}

		#endregion
	}
}
