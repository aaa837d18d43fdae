/*
 * Shows a popup form for adding a new server entry or editing an existing one. The constructor
 * picks Add or Edit mode by whether an item was passed, then fills the pickers and entries from
 * that server. The picker handlers show or hide fields, relabel them and write default ports as
 * the user changes protocol, encryption or login type. OK and Connect validate the form, may split
 * a full address typed into the host box across the other fields, then save and close the popup;
 * Connect also logs in. Cancel and the back button only close the popup.
 */
using System;
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;
using FTPRushMobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FTPRushMobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServerDetailsPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Holds a fresh default server in Add mode; in Edit mode the constructor replaces it with
        /// the item passed in, and Save writes the form back into it.
        /// </summary>
        Server Server = new Server();
        enum Mode
        {
            Add,
            Edit
        }
        ServersViewModel serversViewModel;
        /// <summary>
        /// Set once in the constructor and read only by Save, which adds the server to the view
        /// model only in Add mode.
        /// </summary>
        Mode m_mode;
        public ServerDetailsPage(ServersViewModel viewModel, Server item)
        {
            InitializeComponent();
            // Tapping outside the popup closes it without calling Save.
            CloseWhenBackgroundIsClicked = true;
            serversViewModel = viewModel;
            if (item != null)
            {
                Server = item;
                m_mode = Mode.Edit;
                labelTitle.Text = Options.Lang[L.EDIT] + " " + Options.Lang[L.SERVER];
            }
            else
            {
                m_mode = Mode.Add;
                labelTitle.Text = Options.Lang[L.ADD] + " " + Options.Lang[L.SERVER];
            }

            

            foreach (var s in ProtocolHelper.GetDescriptions())
            {
                pickerProtocol.Items.Add(s);
            }
            // Setting the selection can raise the protocol handler, which rebuilds the encryption
            // picker and writes a default port; the entries filled below run afterwards, so the
            // stored port replaces that default.
            pickerProtocol.SelectedItem = ProtocolHelper.GetProtocolDescription(Server.Protocol);

            labelName.Text = Options.Lang[L.NAME] + ":";
            labelProtocol.Text = Options.Lang[L.PROTOCOL] + ":";
            labelHost.Text = Options.Lang[L.HOST] + ":";
            labelPort.Text = Options.Lang[L.PORT] + ":";
            labelEncrypt.Text = Options.Lang[L.ENCRYPT_MODE] + ":";
            labelLoginType.Text = Options.Lang[L.LOGIN_TYPE];
            pickLoginType.Items.Add(Options.Lang[L.ANONYMOUS_LOGIN]);
            pickLoginType.Items.Add(Options.Lang[L.NORMAL_LOGIN]);
            pickLoginType.Items.Add(Options.Lang[L.ASK_FOR_PASSWORD]);
            // Casts the login type straight to an index, so the enum order must match the item
            // order above: Anonymous 0, Normal 1, Ask 2, the same indexes
            // pickerLoginType_SelectedIndexChanged tests.
            pickLoginType.SelectedIndex = (int)Server.LoginType;
            labelUser.Text = Options.Lang[L.USER] + ":";
            labelPass.Text = Options.Lang[L.PASS] + ":";

            entryName.Text = Server.Name;
            entryHost.Text = Server.Host;
            entryPort.Text = Server.Port.ToString();
            entryUser.Text = Server.Username;
            entryPass.Text = Server.Password;

            ButtonConnect.Text = Options.Lang[L.CONNECT];
            ButtonOK.Text = Options.Lang[L.SAVE];
            ButtonCancel.Text = Options.Lang[L.CANCEL];
            
        }
        /// <summary>
        /// Copies every control back into Server, trims it, adds it to the view model in Add mode
        /// and then saves the whole server list. Because it is async void, OnLoginButtonClicked
        /// moves on to closing the popup without waiting for the save to finish.
        /// </summary>
        async void Save()
        {
            Server.Name = entryName.Text;
            Server.Protocol = ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem);
            Server.Host = entryHost.Text;
            // A port that does not parse keeps the previous value: "2121" stores 2121, while "abc"
            // leaves Server.Port unchanged.
            if (int.TryParse(entryPort.Text, out var port))
            {
                Server.Port = port;
            }
            Server.Username = entryUser.Text;
            Server.Password = entryPass.Text;
            Server.LoginType = (LoginType)pickLoginType.SelectedIndex;
            if(Server.Protocol == ServerProtocol.FTP)
            {
                // Index 0, 1 and 2 map to the FTP encryption modes in the order the protocol
                // handler adds None, Implicit and Explicit.
                Server.FTPEnryptMode = (FTPEnryptMode)pickerEncrypt.SelectedIndex;
            }
            else if(Server.Protocol == ServerProtocol.WingWeb|| Server.Protocol == ServerProtocol.WebDAV)
            {
                // Index 1 is "HTTPS" in the items the protocol handler adds for these protocols.
                Server.UseHTTPS = pickerEncrypt.SelectedIndex == 0 ? false : true;
            }
            Server.Trim();
            if (m_mode == Mode.Add)
            {
                serversViewModel.AddItem(Server);
            }
            await (Xamarin.Forms.Application.Current as App).SaveServerItems(serversViewModel);
        }
        /// <summary>
        /// Shared by all three buttons; for OK and Connect the checks run in order, and the first
        /// one that fails reports an error and leaves the popup open.
        /// </summary>
        async void OnLoginButtonClicked(object sender, EventArgs e)
        {
            if(sender == ButtonConnect || sender == ButtonOK)
            {
                if(entryName.Text == string.Empty)
                {
                    Rush.ReportError(Options.Lang[L.ENTER_NAME]);
                    return;
                }
                // If the host text parses with a protocol, the host box is reduced to the host
                // part and the parsed protocol, user, password, encryption and port fill the other
                // fields.
                var server = Rush.ParseServer(entryHost.Text);
                if (server.Protocol != ServerProtocol.None)
                {
                    entryHost.Text = server.Host;
                    // Changing the protocol here may reset the encryption picker and port to
                    // defaults, so the parsed encryption and port are set after it.
                    pickerProtocol.SelectedItem =  ProtocolHelper.GetProtocolDescription(server.Protocol);
                    if (!string.IsNullOrEmpty(server.Username))
                    {
                        entryUser.Text = server.Username;
                    }
                    if (!string.IsNullOrEmpty(server.Password))
                    {
                        entryPass.Text = server.Password;
                    }
                    if(server.Protocol == ServerProtocol.WebDAV)
                    {
                        // Index 1 is HTTPS and index 0 is HTTP, matching the items built for
                        // WebDAV.
                        pickerEncrypt.SelectedIndex = server.UseHTTPS ? 1 : 0;
                    }
                    if(server.Protocol == ServerProtocol.FTP)
                    {
                        // Maps PlainText to 0 and Implicit to 1; any other mode falls through to
                        // 2, the Explicit item.
                        if(server.FTPEnryptMode == FTPEnryptMode.PlainText)
                        {
                            pickerEncrypt.SelectedIndex = 0;
                        }
                        else if(server.FTPEnryptMode == FTPEnryptMode.Implicit)
                        {
                            pickerEncrypt.SelectedIndex = 1;
                        }
                        else
                        {
                            pickerEncrypt.SelectedIndex = 2;
                        }
                    }
                    // A parsed port of -1 leaves the current port text unchanged.
                    if (server.Port != -1)
                    {
                        entryPort.Text = server.Port.ToString();
                    }
                }
                // Reads the protocol again because the parsing step above may have changed the
                // picker.
                ServerProtocol protocol = ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem);
                // Host and port are required only for protocols that use host, port, user and
                // password; protocols that have only user and password need both of those instead.
                if (ProtocolHelper.HasHostPortUserPass(protocol))
                {
                    if (entryHost.Text == string.Empty)
                    {
                        Rush.ReportError(Options.Lang[L.EMPTY_HOST]);
                        return;
                    }
                    if (entryPort.Text == string.Empty)
                    {
                        Rush.ReportError(Options.Lang[L.ENTER_NAME]);
                        return;
                    }
                }
                if (ProtocolHelper.OnlyHasUserPass(protocol))
                {
                    if(entryUser.Text == string.Empty || entryPass.Text == string.Empty)
                    {
                        Rush.ReportError(Options.Lang[L.ENTER_NAME]);
                        return;
                    }
                }
                // Saves before closing the popup, and Connect then logs in with the just-updated
                // Server.
                Save();
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
                if(sender == ButtonConnect)
                {
                    await App.LoginServer(Server);
                }
            }
            if (sender == ButtonCancel)
            {
                // Closes without Save, so edits made in the form never reach Server.
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
            }
        }
        /// <summary>
        /// Returning true consumes the hardware back press, and the popup is closed instead.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(true);
            return true;
        }

        /// <summary>
        /// Sets which fields show for the chosen protocol. OAuth protocols hide every connection
        /// field. DropBox shows only the user and password fields, relabelled as key and secret,
        /// and returns early. Other protocols show host, port, user and password; FTP, SFTP,
        /// WingWeb and WebDAV then set the encryption picker and a default port.
        /// </summary>
        private void ProtocoPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(ProtocolHelper.IsOAuthProtocol(ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem)))
            {
                labelHost.IsVisible = false;
                entryHost.IsVisible = false;
                labelPort.IsVisible = false;
                entryPort.IsVisible = false;
                labelUser.IsVisible = false;
                entryUser.IsVisible = false;
                labelPass.IsVisible = false;
                entryPass.IsVisible = false;
                labelEncrypt.IsVisible = false;
                pickerEncrypt.IsVisible = false;
                labelLoginType.IsVisible = false;
                pickLoginType.IsVisible = false;
            }
            else
            {
                labelUser.IsVisible = true;
                entryUser.IsVisible = true;
                labelPass.IsVisible = true;
                entryPass.IsVisible = true;
                labelLoginType.IsVisible = true;
                pickLoginType.IsVisible = true;
                if(ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem) == ServerProtocol.DropBox)
                {
                    labelHost.IsVisible = false;
                    entryHost.IsVisible = false;
                    labelPort.IsVisible = false;
                    entryPort.IsVisible = false;
                    labelEncrypt.IsVisible = false;
                    pickerEncrypt.IsVisible = false;
                    labelUser.Text = Options.Lang[L.KEY] + ":";
                    labelPass.Text = Options.Lang[L.SECRET] + ":";
                    return;
                }
                else{
                    labelHost.IsVisible = true;
                    entryHost.IsVisible = true;
                    labelPort.IsVisible = true;
                    entryPort.IsVisible = true;

                    labelUser.Text = Options.Lang[L.USER] + ":";
                    labelPass.Text = Options.Lang[L.PASS] + ":";
                }

                if (ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem) == ServerProtocol.FTP)
                {
                    labelEncrypt.IsVisible = true;
                    pickerEncrypt.IsVisible = true;
                    // Items are rebuilt on every protocol change because FTP and the HTTP-based
                    // protocols use different choices in the same picker.
                    pickerEncrypt.Items.Clear();
                    pickerEncrypt.Items.Add(Options.Lang[L.NONE]);
                    pickerEncrypt.Items.Add(Options.Lang[L.IMPLICIT]);
                    pickerEncrypt.Items.Add(Options.Lang[L.EXPLICIT]);
                    pickerEncrypt.SelectedIndex = (int)Server.FTPEnryptMode;


                    // Default FTP port, worked out from the stored mode: Implicit gives 990, while
                    // None and Explicit give 21.
                    entryPort.Text = Server.FTPEnryptMode == FTPEnryptMode.Implicit ? "990" : "21";
                    
                }
                else if (ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem) == ServerProtocol.SFTP)
                {
                    labelEncrypt.IsVisible = false;
                    pickerEncrypt.IsVisible = false;
                    entryPort.Text = "22";
                }
                else if(ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem) == ServerProtocol.WingWeb || ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem) == ServerProtocol.WebDAV)
                {
                    labelEncrypt.IsVisible = true;
                    pickerEncrypt.IsVisible = true;
                    pickerEncrypt.Items.Clear();
                    pickerEncrypt.Items.Add("HTTP");
                    pickerEncrypt.Items.Add("HTTPS");


                    pickerEncrypt.SelectedIndex = Server.UseHTTPS ? 1 : 0;
                    // Default web port from the stored flag: HTTPS gives 443 and HTTP gives 80.
                    entryPort.Text = Server.UseHTTPS ? "443" : "80";

                }


            }

        }

        /// <summary>
        /// Writes the default port for the chosen encryption and overwrites any port the user
        /// typed: FTP index 1 (Implicit) gives 990 and the rest give 21; WingWeb or WebDAV index 1
        /// (HTTPS) gives 443 and index 0 gives 80.
        /// </summary>
        private void pickerEncrypt_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when the picker has no selection, for example while its items
            // are being rebuilt, and the port is then left alone.
            if(pickerEncrypt.SelectedIndex == -1)
            {
                return;
            }
            var p = ProtocolHelper.GetProtocolFromDescription((string)pickerProtocol.SelectedItem);
            if (p == ServerProtocol.FTP)
            {
                entryPort.Text = pickerEncrypt.SelectedIndex == 1 ? "990" : "21";
            }
            else if(p == ServerProtocol.WingWeb || p == ServerProtocol.WebDAV)
            {
                entryPort.Text = pickerEncrypt.SelectedIndex == 1 ? "443" : "80";
            }
        }

        /// <summary>
        /// Turns the credential fields on or off: Anonymous (0) disables both, Normal (1) enables
        /// both, and Ask (2) keeps only the user field editable.
        /// </summary>
        private void pickerLoginType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(pickLoginType.SelectedIndex == 0)
            {
                // Anonymous
                labelUser.IsEnabled = false;
                entryUser.IsEnabled = false;

                labelPass.IsEnabled = false;
                entryPass.IsEnabled = false;
            }
            else if (pickLoginType.SelectedIndex == 1)
            {
                // Normal
                labelUser.IsEnabled = true;
                entryUser.IsEnabled = true;

                labelPass.IsEnabled = true;
                entryPass.IsEnabled = true;
            }
            else
            {
                // Ask
                labelUser.IsEnabled = true;
                entryUser.IsEnabled = true;

                labelPass.IsEnabled = false;
                entryPass.IsEnabled = false;
            }
        }
    }
}
