/*
 * Shows one file pane that can flip between a local file list and a remote server list, each held
 * by its own FileViewModel, with the active one chosen by _isLocal. The constructor connects
 * view-model events to the title, path label and menu, and binds every menu item to a command.
 * SetLocalMode rebinds the page to the chosen view model, clears selection, rebuilds the menu and
 * saves the mode under the first or second pane's setting. Transfers and the paired-pane checks
 * reach the other pane through App.GetPage, so both panes must be registered for those paths.
 * Tapping an item navigates, toggles selection while the bottom toolbar shows, previews a local
 * file, or downloads a remote file and then previews it.
 */
using System;
using FTPRushCore.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FTPRushMobile.Controls;
using System.Collections.Generic;
using static FTPRushCore.Rush;
using FTPRushCore.ViewModels;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Extensions;
using FTPRushCore.Settings;
using System.Threading.Tasks;
using System.Linq;
using FTPRushCore.Transfer;

namespace FTPRushMobile.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FileView : ContentPage
	{
		/// <summary>
		/// Menu items are created once and reused; SetMoreMenu hands a different subset of them to
		/// buttonMore for each mode and connection state.
		/// </summary>
		private MenuItem _switchToLocal = new MenuItem ();
		private MenuItem _switchToRemote = new MenuItem ();
		private MenuItem _connectServer = new MenuItem ();
		private MenuItem _disconnect = new MenuItem ();
		private MenuItem _refresh = new MenuItem ();
		private MenuItem _returnHome = new MenuItem ();
		private MenuItem _uploadPhoto = new MenuItem ();
		private MenuItem _uploadFile = new MenuItem ();
		private MenuItem _importPhoto = new MenuItem ();
		private MenuItem _importFile = new MenuItem ();
		private MenuItem _createDir = new MenuItem ();
		private MenuItem _sort = new MenuItem ();
		private MenuItem _manualTransfer = new MenuItem ();

		private FileViewModel _localFileViewModel;
		private FileViewModel _remoteFileViewModel;

		/// <summary>
		/// Picks which view model GetViewModel returns, so nearly every action follows the current
		/// mode.
		/// </summary>
		private bool _isLocal = true;
		/// <summary>
		/// Tells which of the two panes this page is; it picks the root page mode method, the saved
		/// setting and which page counts as the other pane.
		/// </summary>
		private bool _isFirst = true;

		/// <summary>
		/// Guards Connect so a second tap cannot push another server popup while the first push is
		/// still awaited.
		/// </summary>
		private bool _inProcess = false;

		public FileView(bool first)
		{
			_isFirst = first;
			this.InitializeComponent ();

			// The title takes a proportional box starting at 10% of the width, while the button
			// sits at the right edge with a fixed 30 by 50 size.
			NavBarLayout.Children.Add (labelTitle, new Xamarin.Forms.Rectangle(0.1, 0.5, 0.9, 1.0), AbsoluteLayoutFlags.All);
			NavBarLayout.Children.Add (buttonMore, new Xamarin.Forms.Rectangle(1.0, 0.5, 30, 50), AbsoluteLayoutFlags.PositionProportional);

			// Both view models exist from the start, each told whether it is local and which pane
			// it belongs to.
			_localFileViewModel = new FileViewModel (true, _isFirst);
			_remoteFileViewModel = new FileViewModel (false, _isFirst);

			// Only the remote view model raises the action popup; OnActionEvent then checks the
			// active view model, not the sender.
			_remoteFileViewModel.ActionEvent += OnActionEvent;
			_localFileViewModel.DirChangeEvent += this.DirChangeEvent;
			_remoteFileViewModel.DirChangeEvent += DirChangeEvent;
			_localFileViewModel.ConnectEvent += this.ConnectEvent;
			_remoteFileViewModel.ConnectEvent += ConnectEvent;

			_switchToLocal.Command = new Command (SwitchToLocal);
			_switchToRemote.Command = new Command (SwitchToRemote);

			_connectServer.Command = new Command (Connect);
			_disconnect.Command = new Command (Disconnect);

			_refresh.Command = new Command (Refresh);
			_returnHome.Command = new Command (ReturnHome);

			_createDir.Command = new Command (CreateDir);
			_uploadPhoto.Command = new Command (UploadPhoto);
			_uploadFile.Command = new Command (UploadFile);

			_importPhoto.Command = new Command (ImportPhoto);
			_importFile.Command = new Command (ImportFile);

			_sort.Command = new Command (Sort);

			_manualTransfer.Command = new Command (ManualTransfer);

			// With nothing selected, passing true hides the bottom toolbar and disables its
			// buttons.
			SetButtonState (true);
			SetLanguage();
		}

		/// <summary>
		/// Waits on the popup's completion task; a true result transfers from this pane to the
		/// other one, under the save-as name when chosen, else under the same name.
		/// </summary>
		private async void ManualTransfer()
		{
			ManualTransferPage page = new ManualTransferPage ();
			await PopupNavigation.Instance.PushAsync (page, true);
			bool bres = await page.TCS.Task;
			if (bres)
			{
				// Transfer
				if (page.SaveAs)
				{
					GetViewModel ().ManualTransferFile (page.FileName, GetOtherFileViewModel (), page.SaveAsFileName, page.Queue);
				}
				else
				{
					GetViewModel ().ManualTransferFile (page.FileName, GetOtherFileViewModel (), page.FileName, page.Queue);
				}
			}
		}
			
		/// <summary>
		/// Re-sorts and saves options only when the picked sort type differs from the current one.
		/// </summary>
		private async void Sort ()
		{
			SortType newsorttype = await SortPage.GetNewSortType (GetViewModel ().SortType);
			if (GetViewModel ().SortType != newsorttype)
			{
				await GetViewModel ().ReSortFileList (newsorttype);
				Options.Save ();
			}
		}

		/// <summary>
		/// Does nothing when already local; otherwise switches mode and tells the root page which
		/// pane changed.
		/// </summary>
		public void SwitchToLocal()
		{
			if (!_isLocal)
			{
				SetLocalMode (true);
				if (_isFirst)
				{
					App.m_rootPage.SetFirstPageMode (true);
				}
				else
				{
					App.m_rootPage.SetSecondPageMode (true);
				}
			}
		}

		public void SwitchToRemote()
		{
			if (_isLocal)
			{
				SetLocalMode (false);
				if (_isFirst)
				{
					App.m_rootPage.SetFirstPageMode (false);
				}
				else
				{
					App.m_rootPage.SetSecondPageMode (false);
				}
			}
		}

		/// <summary>
		/// Cancels the running action of the active view model and clears any selection.
		/// </summary>
		private void Cancel()
		{
			GetViewModel().CancelCurrentAction ();
			this.HideToolbar ();
		}

		private void Refresh()
		{
			GetViewModel ().Refresh();
			this.HideToolbar ();
		}

		private void ReturnHome()
		{
			GetViewModel ().ReturnToHomeDir ();
		}

		/// <summary>
		/// A null list means the picker was dismissed; picked images are queued to the remote view
		/// model whatever the current mode.
		/// </summary>
		private async void UploadPhoto()
		{
			List<string> files = await FileHelper.PickImageAsync();
			if (files == null) return;
			foreach (string s in files)
			{
				TransferManager.Instance ().TransferLocalFile (s, _remoteFileViewModel);
			}
			Refresh ();
		}

		private async void UploadFile()
		{
			List<string> files = await FileHelper.PickFileAsync ();
			if (files == null) return;
			// File access is opened before the loop queues the transfers and closed after it.
			FileHelper.StartAccess (files);
			foreach (string s in files)
			{
				TransferManager.Instance ().TransferLocalFile (s, _remoteFileViewModel);
			}
			FileHelper.StopAccess (files);
			Refresh ();
		}

		/// <summary>
		/// Copies each picked image into the active view model's current directory; the directory
		/// is joined by plain concatenation, so "/docs/" plus "a.jpg" gives "/docs/a.jpg" and the
		/// directory must end in a separator.
		/// </summary>
		private async void ImportPhoto()
		{
			List<string> files = await FileHelper.PickImageAsync();
			if (files == null) return;
			
			foreach (string s in files)
			{
				string filename = System.IO.Path.GetFileName (s);
				FTPRushCore.Rush.CopyFile (s, GetViewModel ().CurrentDir + filename);
			}
			Refresh ();
		}

		private async void ImportFile()
		{
			List<string> files = await FileHelper.PickFileAsync();
			if (files == null) return;

			foreach (string s in files)
			{
				string filename = System.IO.Path.GetFileName (s);
				FTPRushCore.Rush.CopyFile (s, GetViewModel ().CurrentDir + filename);
			}
			Refresh ();
		}

		/// <summary>
		/// A null or empty name means the prompt was cancelled, and no directory is made.
		/// </summary>
		private async void CreateDir()
		{
			string dirname = await CreateDirecotryPage.GetDirName ();
			if (string.IsNullOrEmpty (dirname)) return;

			await GetViewModel ().CreateDirectory (dirname);
			Refresh ();
		}

		/// <summary>
		/// The flag is cleared once the push returns, so it only covers the time the popup push is
		/// awaited.
		/// </summary>
		private async void Connect ()
		{
			if (!_inProcess)
			{
				_inProcess = true;
				await Navigation.PushPopupAsync (new SelectServerPage (this), true);
				_inProcess = false;
			}
		}

		/// <summary>
		/// Closes the remote connection even when the local list is shown.
		/// </summary>
		private async void Disconnect()
		{
			await _remoteFileViewModel.Close ();
		}

		/// <summary>
		/// A successful connect seen in remote mode saves the server list from the server page;
		/// title and menu are refreshed in every case.
		/// </summary>
		private void ConnectEvent(object sender, bool e)
		{
			if (!_isLocal & e)
			{
				ServersPage serverPage = App.GetPage (PageType.Server) as ServersPage;
				if (serverPage != null)
				{
					(Application.Current as App).SaveServerItems (serverPage.GetViewModel ());
				}
			}
			this.labelTitle.Text = this.GetViewModel ().Title;
			this.SetMoreMenu ();
		}

		/// <summary>
		/// Shows the active view model's directory, whichever view model raised the event.
		/// </summary>
		private void DirChangeEvent(object sender, string e)
		{			
			this.label.Text = this.GetViewModel().CurrentDir;
		}

		private async Task OnActionEvent(object sender, bool e)
		{
			if (GetViewModel().IsActioning)
			{
				await ActionPage.ShowAction (GetViewModel ());
			}
			else
			{
				await ActionPage.CloseAction ();
			}
		}

		/// <summary>
		/// Returns the local or remote view model according to _isLocal.
		/// </summary>
		public virtual FileViewModel GetViewModel()
		{
			if (_isLocal)
			{
				return _localFileViewModel;
			}
			return _remoteFileViewModel;
		}

		/// <summary>
		/// Menu height grows with item count: 2 items get 110, 7 get 260, 8 get 290 and 9 get 320;
		/// for example, local mode with the other pane connected gives 8 items and 290.
		/// </summary>
		public void SetMoreMenu()
		{
			List<MenuItem> items;
			// Local file view
			if (_isLocal)
			{
				// A missing other pane counts as disconnected, which leaves out manual transfer.
				if (GetOtherFileViewModel()?.IsConnected ?? false)
				{
					items = new List<MenuItem>
					{
						_switchToRemote,
						_refresh,
						_returnHome,
						_sort,
						_createDir,
						_importPhoto, 
						_importFile,
						_manualTransfer
					};
					buttonMore.Items = items;
					buttonMore.ItemsContainerHeight = 290;
				}
				else
				{
					items = new List<MenuItem>
					{
						_switchToRemote,
						_refresh,
						_returnHome,
						_sort,
						_createDir,
						_importPhoto,
						_importFile
					};
					buttonMore.Items = items;
					buttonMore.ItemsContainerHeight = 260;
				}
			}
			else
			{
				// A remote pane with no connection only offers connect and switching back to
				// local.
				if (_remoteFileViewModel.IsConnected)
				{
					if (GetOtherFileViewModel()?.IsConnected ?? false)
					{
						items = new List<MenuItem>
						{
							_disconnect,
							_switchToLocal,
							_refresh,
							_returnHome,
							_sort,
							_createDir,
							_uploadPhoto,
							_uploadFile,
							_manualTransfer
						};
						buttonMore.Items = items;
						buttonMore.ItemsContainerHeight = 320;
					}
					else
					{
						items = new List<MenuItem>
						{
							_disconnect,
							_switchToLocal,
							_refresh,
							_returnHome,
							_sort,
							_createDir,
							_uploadPhoto,
							_uploadFile
						};
						buttonMore.Items = items;
						buttonMore.ItemsContainerHeight = 290;
					}
				}
				else
				{
					items = new List<MenuItem>
					{
						_connectServer,
						_switchToLocal
					};
					buttonMore.Items = items;
					buttonMore.ItemsContainerHeight = 110;
				}
			}
		}

		public bool IsLocalMode()
		{
			return _isLocal;
		}

		/// <summary>
		/// The local view model logs into Server.Local the first time local mode is entered without
		/// a connection. The label shows the action message while an action runs, else the
		/// directory, and the pull-to-refresh spinner follows the same flag.
		/// </summary>
		public void SetLocalMode(bool local)
		{
			_isLocal = local;
			if (_isLocal && !_localFileViewModel.IsConnected)
			{
				_localFileViewModel.Login (Server.Local);
			}
			BindingContext = GetViewModel();
			labelTitle.Text = this.GetViewModel ().Title;
			if (GetViewModel().IsActioning)
			{
				this.label.Text = GetViewModel ().ActionMsg;
			}
			else
			{
				this.label.Text = GetViewModel ().CurrentDir;
			}
			ListView.IsRefreshing = GetViewModel ().IsActioning;
			this.SetMoreMenu ();

			// Selection is cleared so the toolbar state does not carry over between modes.
			foreach (RushFileInfo item in GetViewModel().Items)
			{
				item.IsSelected = false;
			}
			BottomToolBar.IsVisible = false;

			if (_isFirst)
			{
				Options.Setting.FirstIsLocal = _isLocal;
			}
			else
			{
				Options.Setting.SecondIsLocal = _isLocal;
			}

		}

		/// <summary>
		/// Logs into whichever view model is active at the time of the call.
		/// </summary>
		public async Task LoginServer(Server server)
		{
			await GetViewModel().Login (server);
		}

		public FileViewModel GetRemoteViewModel()
		{
			return _remoteFileViewModel;
		}

		public FileViewModel GetLocalViewModel()
		{
			return _localFileViewModel;
		}

		/// <summary>
		/// Recomputes toolbar state after a checkbox change; passing true hides the toolbar when
		/// the last item is unchecked.
		/// </summary>
		private async void CheckBoxTapped(object sender, bool e)
		{	
			SetButtonState (true);
		}

		/// <summary>
		/// The tapped StackLayout's parent holds the RushFileInfo as binding context. While the
		/// toolbar shows, taps toggle selection; otherwise a directory is entered, a local file is
		/// previewed per platform, and a remote file is downloaded.
		/// </summary>
		private async void OnItemClicked(object sender, EventArgs args)
		{
			var stackLayout = (StackLayout)sender;
			var fileInfo = stackLayout.Parent.BindingContext as RushFileInfo;
			if (fileInfo != null)
			{
				if (fileInfo.Dir)
				{
					if (!IsToolbarVisible ())
					{
						GetViewModel ().ChangeDir (fileInfo.Name);
					}
					else
					{
						fileInfo.IsSelected = !fileInfo.IsSelected;
						SetButtonState (true);
					}
				}
				else
				{
					if (IsToolbarVisible ())
					{
						fileInfo.IsSelected = !fileInfo.IsSelected;
						SetButtonState (true);
					}
					else
					{
						if (_isLocal)
						{
							// Preview Local file
							switch (Device.RuntimePlatform)
							{
							case Device.iOS:
								PreviewFileIOS (GetViewModel ().CurrentDir + fileInfo.Name);
								break;
							case Device.Android:
								PreviewFileAndroid (GetViewModel ().CurrentDir + fileInfo.Name);
								break;
							default:
								break;
							}
							// Returning here keeps local files from falling through to the
							// download below.
							return;
						}
						// Download file
						LoadFile (fileInfo.Name);
					}
				}
			}
		}
			
		/// <summary>
		/// Select toggles all items by comparing the button's text with the localized Select label,
		/// then returns with pop false so the toolbar stays visible. Every other button ends by
		/// hiding the toolbar.
		/// </summary>
		public async void OnButtonClicked(object sender, EventArgs args)
		{
			Button button = (Button)sender;
			if (button == Button_Select)
			{
				if (button.Text == Options.Lang [L.Select])
				{
					foreach (RushFileInfo item in GetViewModel().Items)
					{
						item.IsSelected = true;
					}
				}
				else
				{
					foreach (RushFileInfo item in GetViewModel().Items)
					{
						item.IsSelected = false;
					}
				}
				SetButtonState (false);
				return;
			}

			if (button == Button_Delete)
			{
				var listToDelete = GetViewModel().GetSelectedItems();
				foreach (RushFileInfo item in listToDelete)
				{
					// The ".." parent entry is never deleted, even when it is selected.
					if (item.IsSelected && item.Name != "..")
					{
						if (item.Dir)
						{
							await GetViewModel ().DeleteDir (item.Name, false);
						}
						else
						{
							await GetViewModel ().DeleteFile (item.Name, false);
						}
					}
				}
			}

			if (button == Button_Rename)
			{
				var listToRename = GetViewModel().GetSelectedItems();
				foreach (RushFileInfo myitem in listToRename)
				{
					// Each item is unselected before its prompt; a null name from the prompt stops
					// the remaining renames.
					myitem.IsSelected = false;
					string new_filename = await RenamePage.GetNewName (Navigation, myitem.Name);
					if (new_filename == null) break;

					if (!myitem.Dir) await GetViewModel().RenameFile (myitem.Name, new_filename);
					else await GetViewModel().RenameDir(myitem.Name, new_filename);
				}
			}

			if (button == Button_Cancel)
			{
				foreach (RushFileInfo item in GetViewModel().Items)
				{
					item.IsSelected = false;
				}
			}

			if (button == Button_Transfer)
			{
				await TransferSelectedItem ();

				foreach (RushFileInfo item in GetViewModel().Items)
				{
					item.IsSelected = false;
				}
			}
			this.HideToolbar ();
		}

		public bool IsToolbarVisible()
		{
			return BottomToolBar.IsVisible;
		}

		public void HideToolbar()
		{
			foreach (RushFileInfo item in GetViewModel().Items)
			{
				item.IsSelected = false;
			}
			BottomToolBar.IsVisible = false;
		}

		/// <summary>
		/// Returning true consumes the back press and shows the server page instead.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			App.SetActivePage (PageType.Server);
			return true;
		}

		/// <summary>
		/// The first pane's partner is the Second page and the reverse; the result is that page's
		/// active view model, or null when the page is absent.
		/// </summary>
		private FileViewModel GetOtherFileViewModel()
		{
			if (_isFirst)
			{
				FileView view = (FileView)App.GetPage(PageType.Second);
				return view?.GetViewModel ();
			}
			FileView view2 = (FileView)App.GetPage (PageType.First);
			return view2?.GetViewModel ();
		}

		/// <summary>
		/// Always returns the partner pane's local view model, whatever mode that pane is in.
		/// </summary>
		private FileViewModel GetOtherLocalFileViewModel()
		{
			if (_isFirst)
			{
				FileView view = (FileView)App.GetPage(PageType.Second);
				return view.GetLocalViewModel ();
			}
			FileView view2 = (FileView)App.GetPage (PageType.First);
			return view2.GetLocalViewModel ();
		}

		/// <summary>
		/// Nothing happens unless the other pane is connected. Files go one by one through
		/// TransferFile, while directories get a trailing slash and are handed over together;
		/// selecting "a.txt" and "pics" sends "a.txt" directly and ["pics/"] to TraverseDir.
		/// </summary>
		public async Task TransferSelectedItem(string targetDirName = null, bool bqueue = false)
		{
			var other = GetOtherFileViewModel ();
			if (!other.IsConnected) return;

			List<string> dirlist = new List<string> ();

			var listToTransfer = GetViewModel ().GetSelectedItems ();
			foreach (RushFileInfo item in listToTransfer)
			{
				if (item.Name != "..")
				{
					if (item.Dir)
					{
						dirlist.Add (item.Name + "/");
					}
					else
					{
						GetViewModel ().TransferFile (item.Name, GetOtherFileViewModel (), targetDirName, bqueue);
					}
				}
			}

			await GetViewModel ().TraverseDir (dirlist, GetOtherFileViewModel (), targetDirName, bqueue);
		}

		private int GetSelectedCount()
		{
			return GetViewModel ().GetSelectedItems().Count;
		}

		/// <summary>
		/// When every item is selected, the Select button switches to the unselect-all image and
		/// text; with an empty list 0 equals 0, so it shows unselect too. Rename is enabled only
		/// for exactly one selection, and Transfer only when the other pane is connected.
		/// </summary>
		public void SetButtonState(bool pop)
		{
			Button_Rename.Text = Options.Lang [L.Rename];
			Button_Delete.Text = Options.Lang [L.Delete];
			Button_Cancel.Text = Options.Lang [L.Cancel];
			Button_Transfer.Text = Options.Lang [L.Transfer];

			int selcount = GetSelectedCount();
			if (selcount == GetViewModel().Items.Count)
			{
				this.Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.unselect_all.png", null);
				this.Button_Select.Text = Options.Lang [L.AllSelect];
			}
			else
			{
				this.Button_Select.ImageSource = ImageSource.FromResource("FTPRushMobile.Images.select_all.png", null);
				this.Button_Select.Text = Options.Lang [L.Select];
			}

			if (selcount >= 1)
			{
				if (GetOtherFileViewModel ().IsConnected)
				{
					Button_Transfer.IsEnabled = true;
				}
				else
				{
					Button_Transfer.IsEnabled = false;
				}

				Button_Delete.IsEnabled = true;
				Button_Rename.IsEnabled = false;
				BottomToolBar.IsVisible = true;

				if (selcount == 1)
				{
					Button_Rename.IsEnabled = true;
				}
			}
			else
			{
				Button_Transfer.IsEnabled = false;
				Button_Delete.IsEnabled = false;
				Button_Rename.IsEnabled = false;
				// With pop false, as after select-none, the toolbar stays visible even with
				// nothing selected.
				if (pop)
				{
					BottomToolBar.IsVisible = false;
				}
			}
		}

		/// <summary>
		/// Builds a download from the remote server into the other pane's local directory, keeping
		/// the file name; source "/pub/x.zip" with local directory "/data/" targets "/data/x.zip".
		/// </summary>
		private async void LoadFile(string filename)
		{
			string source_file = GetRemoteViewModel().FormatFilePath (filename);
			TransferItem item = new TransferItem ()
			{
				SourceServer = GetRemoteViewModel().Server,
				TargetServer = Server.Local,
				SourceName = source_file,
				TargetName = GetOtherLocalFileViewModel().CurrentDir + FTPRushCore.Rush.GetPathLastPart(source_file),
				TransferType = TransferType.TransferFile,
				TransferState = TransferState.Waiting
			};

			LoadingPage page = new LoadingPage (item);
			await Navigation.PushPopupAsync (page, true);

			TransferState state = await TransferManager.Instance().LoadFile (item);

			// The loading popup is popped only if the popup stack still holds one, and a preview
			// follows only on success.
			if (PopupNavigation.Instance.PopupStack.Count > 0)
			{
				await PopupNavigation.Instance.PopAsync (true);
			}

			if (state == TransferState.Succeed)
			{
				switch (Device.RuntimePlatform)
				{
				case Device.iOS:
					PreviewFileIOS (item.TargetName);
					break;
				case Device.Android:
					PreviewFileAndroid (item.TargetName);
					break;
				default:
					break;
				}
			}
		}

		/// <summary>
		/// VerifyLocalPath may rewrite the path through ref, and a false result stops here. Ask
		/// shows a sheet where cancel does nothing; any setting other than Ask or Open shares the
		/// file.
		/// </summary>
		private async void PreviewFileAndroid(string fullname)
		{
			if (!FTPRushCore.Rush.VerifyLocalPath (ref fullname)) return;

			if (Options.Setting.DefaultActionType == ActionType.Ask)
			{
				string result = await this.DisplayActionSheet (Options.Lang[L.OpenOrShare], Options.Lang[L.Cancel], null,
					Options.Lang[L.Open], Options.Lang[L.Share]);

				if (result == Options.Lang[L.Open])
				{
					FileHelper.OpenFile (fullname);
				}
				else if (result == Options.Lang[L.Share])
				{
					FileHelper.ShareFile (fullname);
				}
			}
			else if (Options.Setting.DefaultActionType == ActionType.Open)
			{
				FileHelper.OpenFile (fullname);
			}
			else
			{
				FileHelper.ShareFile (fullname);
			}
		}

		/// <summary>
		/// Only video, audio, document and image files can open in PreviewLocalPage; every other
		/// file is shared directly.
		/// </summary>
		private async void PreviewFileIOS(string fullname)
		{
			if (!FTPRushCore.Rush.VerifyLocalPath (ref fullname)) return;

			string filename = FTPRushCore.Rush.GetPathLastPart (fullname);

			if (FTPRushCore.Rush.IsVideoFile (filename) || FTPRushCore.Rush.IsAudioFile (filename) || FTPRushCore.Rush.IsDocFile (filename) || FTPRushCore.Rush.IsImageFile (filename))
			{
				if (Options.Setting.DefaultActionType == ActionType.Ask)
				{
					string result = await this.DisplayActionSheet (Options.Lang[L.OpenOrShare], Options.Lang[L.Cancel], null,
						Options.Lang[L.Open], Options.Lang[L.Share]);

					if (result == Options.Lang[L.Open])
					{
						await this.Navigation.PushAsync (new PreviewLocalPage (fullname));
					}
					else if (result == Options.Lang[L.Share])
					{
						FileHelper.ShareFile (fullname);
					}
				}
				else if (Options.Setting.DefaultActionType == ActionType.Open)
				{
					await this.Navigation.PushAsync (new PreviewLocalPage (fullname));
				}
				else
				{
					FileHelper.ShareFile (fullname);
				}
			}
			else
			{
				FileHelper.ShareFile (fullname);
			}
		}

		/// <summary>
		/// Relabels every menu item and re-titles both view models, so calling it again refreshes
		/// the page after a language change.
		/// </summary>
		public void SetLanguage()
		{
			_switchToLocal.Text = Options.Lang [L.Local];
			_switchToRemote.Text = Options.Lang [L.Remote];
			_connectServer.Text = Options.Lang [L.Connect];
			_disconnect.Text = Options.Lang [L.Disconnect];
			_refresh.Text = Options.Lang [L.Refresh];
			_returnHome.Text = Options.Lang [L.ReturnToHome];
			_sort.Text = Options.Lang [L.SortBy];
			_uploadPhoto.Text = Options.Lang [L.UploadPhoto];
			_uploadFile.Text = Options.Lang [L.UploadFile];
			_importPhoto.Text = Options.Lang [L.ImportPhoto];
			_importFile.Text = Options.Lang [L.ImportFile];
			_createDir.Text = Options.Lang [L.CreateDir];
			_manualTransfer.Text = Options.Lang [L.ManualTransferShort];

			this.GetLocalViewModel ().SetTitle();
			this.GetRemoteViewModel ().SetTitle();
			this.labelTitle.Text = this.GetViewModel ().Title;
		}
	}
}
