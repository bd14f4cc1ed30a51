/*
 * Adds a docked panel where the user types a comment and sends it through the host, with a status
 * line below the input. Pressing Enter or clicking the button both run SendAsync, which checks the
 * host's send availability, calls the host's send, and reports the outcome in the panel and the
 * host's status. The controls exist only after CreateDockControl, and the helpers check them for
 * null so calls made earlier do nothing. Visible text is looked up from the host by key, falling
 * back to the key itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PikiTTS.Models;

namespace PikiTTS.Plugins
{
	public sealed class CommentSenderDockPlugin : IDockPlugin, ICommentPlugin, IDisposable
	{
		private IPluginHost host;
		private TextBox commentBox;
		private Button sendButton;
		private Label statusLabel;

		public string Id => "comment-sender";
		public string DisplayName => "Comment Sender";
		public string Description => "Adds a dock for sending comments without opening the stream page.";
		public bool HasSettings => false;
		/// <summary>
		/// Uses the host's "Title" metadata for this plugin, and "Chat" when there is no host or no
		/// value.
		/// </summary>
		public string DockTitle => host?.GetPluginMetadata(Id, "Title", "Chat") ?? "Chat";
		public DockStyle PreferredDock => DockStyle.Bottom;

		public void Initialize(IPluginHost host)
		{
			this.host = host;
			// Relabels the button whenever the host's language changes; the handler stays attached
			// for the host's lifetime.
			host.LanguageChanged += (_, __) => ApplyLanguage();
		}

		/// <summary>
		/// Incoming comments are ignored; this plugin only sends.
		/// </summary>
		public Task OnCommentAsync(ChatComment comment, CancellationToken cancellationToken) => Task.CompletedTask;

		public Control CreateDockControl()
		{
			commentBox = new TextBox
			{
				Dock = DockStyle.Fill,
				MaxLength = 256
			};
			sendButton = new Button
			{
				Text = T("Send"),
				Dock = DockStyle.Fill,
				Width = 74
			};
			statusLabel = new Label
			{
				Dock = DockStyle.Fill,
				TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
				AutoEllipsis = true
			};

			commentBox.KeyDown += async (_, e) =>
			{
				// Only a plain Enter sends; SuppressKeyPress stops the key reaching the text box,
				// while Shift+Enter passes through.
				if (e.KeyCode == Keys.Enter && !e.Shift)
				{
					e.SuppressKeyPress = true;
					await SendAsync();
				}
			};
			sendButton.Click += async (_, __) => await SendAsync();

			// The input fills the left column beside an 80-pixel button column, and the status
			// label spans both columns on the second row.
			var panel = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				Padding = new Padding(6),
				ColumnCount = 2,
				RowCount = 2,
				Height = 76,
				ColumnStyles =
				{
					new ColumnStyle(SizeType.Percent, 100),
					new ColumnStyle(SizeType.Absolute, 80)
				},
				RowStyles =
				{
					new RowStyle(SizeType.Absolute, 30),
					new RowStyle(SizeType.Absolute, 28)
				}
			};
			panel.Controls.Add(commentBox, 0, 0);
			panel.Controls.Add(sendButton, 1, 0);
			panel.Controls.Add(statusLabel, 0, 1);
			panel.SetColumnSpan(statusLabel, 2);

			// The controls start disabled unless the host already reports that sending is
			// available.
			RefreshEnabledState();
			ApplyLanguage();
			return panel;
		}

		public void ShowSettings(IWin32Window owner)
		{
		}

		public void Dispose()
		{
		}

		private async Task SendAsync()
		{
			if (host == null || commentBox == null)
				return;

			string text = commentBox.Text.Trim();
			if (string.IsNullOrWhiteSpace(text))
				return;

			// Availability is re-read on each send and applied to the controls before it is
			// checked, so a lost connection disables input and shows a prompt while keeping the
			// typed text.
			RefreshEnabledState();
			if (!host.IsCommentSendAvailable)
			{
				SetStatus(T("ConnectBeforeSending"));
				return;
			}

			try
			{
				// The box is cleared only after a successful send; on failure the text remains and
				// the exception message is shown instead.
				await host.SendCommentAsync(text, CancellationToken.None);
				commentBox.Clear();
				SetStatus(T("Sent"));
			}
			catch (Exception ex)
			{
				SetStatus(ex.Message);
			}
		}

		private void RefreshEnabledState()
		{
			// Comparing with true turns a missing host into false.
			bool available = host?.IsCommentSendAvailable == true;
			if (sendButton != null)
				sendButton.Enabled = available;
			if (commentBox != null)
				commentBox.Enabled = available;
		}

		private void SetStatus(string message)
		{
			if (statusLabel != null)
				statusLabel.Text = message;
			host?.SetStatus(message);
		}

		private void ApplyLanguage()
		{
			if (sendButton != null)
				sendButton.Text = T("Send");
		}

		private string T(string key) => host?.GetPluginText(Id, key, key) ?? key;
	}
}
