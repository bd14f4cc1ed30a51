/*
 * Shows a small profile image beside each comment's name by downloading the comment's avatar URL,
 * shrinking it to 24×24 and handing it to the host, or giving the host a coloured square derived
 * from the user name when no image can be had. Downloaded images are cached per resolved URL and
 * URLs that failed are remembered, both under one lock, so each URL is fetched at most once until
 * Dispose clears both collections. Every image handed out is a fresh Bitmap, so the host's copy is
 * separate from the cached one that Dispose frees.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PikiTTS.Models;

namespace PikiTTS.Plugins
{
	public sealed class CommentAvatarPlugin : ICommentPlugin, IDisposable
	{
		public string Id => "comment-avatars";
		public string DisplayName => "コメントアイコン";
		public string Description => "コメント一覧の名前の横にピキ日記のプロフィール画像を表示します。";
		public bool HasSettings => false;

		public void Initialize(IPluginHost host) => this.host = host;

		public async Task OnCommentAsync(ChatComment comment, CancellationToken cancellationToken)
		{
			// Skips comments before Initialize has supplied a host and comments with no user name,
			// since the fallback colour is keyed on that name.
			if (host == null || string.IsNullOrWhiteSpace(comment.User))
				return;

			Image avatar = await TryLoadAvatarAsync(comment.AvatarUrl, cancellationToken);
			host.SetCommentAvatar(comment, avatar ?? CreateFallbackAvatar(comment.User));
		}

		public void ShowSettings(IWin32Window owner)
		{
		}

		public void Dispose()
		{
			lock (cacheLock)
			{
				foreach (Image avatar in avatarsByUrl.Values)
					avatar.Dispose();

				avatarsByUrl.Clear();
				failedUrls.Clear();
			}
		}

		private async Task<Image> TryLoadAvatarAsync(string avatarUrl, CancellationToken cancellationToken)
		{
			string resolvedUrl = ResolveAvatarUrl(avatarUrl);
			if (resolvedUrl == null)
				return null;

			lock (cacheLock)
			{
				// Returns a copy rather than the cached Bitmap itself, so whatever the host does
				// with its image leaves the cache entry intact.
				if (avatarsByUrl.TryGetValue(resolvedUrl, out Image cachedAvatar))
					return new Bitmap(cachedAvatar);

				// A URL that failed before is not retried; the caller goes straight to the
				// fallback square.
				if (failedUrls.Contains(resolvedUrl))
					return null;
			}

			try
			{
				using (var client = new WebClient())
				{
					byte[] bytes = await client.DownloadDataTaskAsync(resolvedUrl);
					cancellationToken.ThrowIfCancellationRequested();

					using (var stream = new System.IO.MemoryStream(bytes))
					using (Image source = Image.FromStream(stream))
					{
						Image resized = ResizeAvatar(source);
						lock (cacheLock)
							avatarsByUrl[resolvedUrl] = new Bitmap(resized);
						return resized;
					}
				}
			}
			catch
			{
				// Any exception, whether from the download, the cancellation check or decoding the
				// bytes, records the URL as failed so later comments with the same URL skip the
				// download.
				lock (cacheLock)
					failedUrls.Add(resolvedUrl);
				return null;
			}
		}

		private static string ResolveAvatarUrl(string avatarUrl)
		{
			if (string.IsNullOrWhiteSpace(avatarUrl))
				return null;

			string value = avatarUrl.Trim();
			// Absolute URIs are accepted only with http or https; any other scheme yields null and
			// thus the fallback.
			if (Uri.TryCreate(value, UriKind.Absolute, out Uri absoluteUri))
			{
				if (absoluteUri.Scheme != Uri.UriSchemeHttp && absoluteUri.Scheme != Uri.UriSchemeHttps)
					return null;

				return absoluteUri.ToString();
			}

			// Anything that doesn't parse as absolute is treated as a path on the site's base
			// address; leading slashes are removed so the join doesn't double them, e.g.
			// "img/a.png" is appended as is.
			value = value.TrimStart('/');
			return "https://piki.lol/" + value;
		}

		private static Image ResizeAvatar(Image source)
		{
			var bitmap = new Bitmap(24, 24);
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.SmoothingMode = SmoothingMode.HighQuality;
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
				// Stretches the whole source into 24×24 without keeping its aspect ratio.
				graphics.DrawImage(source, new Rectangle(0, 0, 24, 24));
				return bitmap;
			}
		}

		private static Image CreateFallbackAvatar(string user)
		{
			// The colour is chosen by a case-insensitive hash, so "Alice" and "alice" get the same
			// square.
			Color background = ColorFromHash(StringComparer.OrdinalIgnoreCase.GetHashCode(user));
			var bitmap = new Bitmap(24, 24);
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.SmoothingMode = SmoothingMode.None;
				graphics.Clear(background);
				using (var pen = new Pen(Color.FromArgb(120, Color.Black)))
					graphics.DrawRectangle(pen, 0, 0, 23, 23);
				return bitmap;
			}
		}

		private static Color ColorFromHash(int hash)
		{
			// The remainder lies in -359..359, so Abs gives a hue in 0..359; e.g. a hash of -725
			// gives -5, then hue 5.
			return FromHsv(Math.Abs(hash % 360), 0.48d, 0.88d);
		}

		private static Color FromHsv(double hue, double saturation, double value)
		{
			// hi picks the 60° sector of the hue and f how far into it; e.g. hue 90 gives hi 1, f
			// 0.5, and with value 0.88 and saturation 0.48 the result is (171, 224, 117).
			int hi = Convert.ToInt32(Math.Floor(hue / 60d)) % 6;
			double f = hue / 60d - Math.Floor(hue / 60d);
			value *= 255d;
			int v = Convert.ToInt32(value);
			int p = Convert.ToInt32(value * (1d - saturation));
			int q = Convert.ToInt32(value * (1d - f * saturation));
			int t = Convert.ToInt32(value * (1d - (1d - f) * saturation));

			switch (hi)
			{
				case 0: return Color.FromArgb(v, t, p);
				case 1: return Color.FromArgb(q, v, p);
				case 2: return Color.FromArgb(p, v, t);
				case 3: return Color.FromArgb(p, q, v);
				case 4: return Color.FromArgb(t, p, v);
				default: return Color.FromArgb(v, p, q);
			}
		}

		private readonly Dictionary<string, Image> avatarsByUrl = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> failedUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Guards both avatarsByUrl and failedUrls; every read, write and the clearing in Dispose
		/// go through it.
		/// </summary>
		private readonly object cacheLock = new object();
		private IPluginHost host;
	}
}
