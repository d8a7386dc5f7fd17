using BarRaider.SdTools;
using DisplayController.Dial.LayoutItems;
using DisplayController.Dial.LayoutItems.Properties;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace StreamDeck_Midi
{
	public class LayoutFile : IDisposable
	{
        public List<LayoutObject> LayoutObjects { get; set; } = new List<LayoutObject>();
		public bool IsFound { get; set; }
		public bool IsVerifiedOK { get; set; }
		public string FullPath { get; set; }
		public string FileName { get; set; }
		public string Json { get; set; }
		public string Message { get; set; }
		public List<string> Subscribers { get; set; }
		private DateTime latestEvent = DateTime.MinValue;
        private bool disposedValue = false;

        public LayoutFile(string fullpath)
        {
            Subscribers = new List<string>();
            if (string.IsNullOrWhiteSpace(fullpath))
                return;

            FullPath = fullpath;
            FileName = Path.GetFileName(FullPath);
            GetFileData(FullPath);
            CreateFileWatcher();
        }

		
        /// <summary>
        /// Get data from the file
        /// </summary>
        /// <param name="fullpath"></param>
        private void GetFileData(string fullpath)
        {
            // The existence check uses the FullPath property, not the parameter; both are the same
            // value in every call shown.
            IsFound = File.Exists(FullPath);
            if (!IsFound)
            {
                Message = "File not found";
                Json = string.Empty;
                IsVerifiedOK = false;
            }
            else
            {
                IsVerifiedOK = VerifyFile(fullpath, out string _json);
                Json = _json;
            }

            // An unverified or missing file always leaves an empty LayoutObjects list, never the
            // objects from the previous load.
            LayoutObjects = IsVerifiedOK ? ExtractKeysFromJsonString(Json) : new List<LayoutObject>();
        }

		
		private bool VerifyFile(string path, out string json)
		{
			Message = string.Empty;
			json = string.Empty;

            if (!File.Exists(path))
                return false;

            try
            {
                json = Read(path);
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:VerifyFile [{path} exception when reading JSON file: {ex}]");
                Message = $"JSON exception: " + ex.Message;
                return false;
            }

			// --- FAST manual check for consecutive commas (",,") ---
			if (HasConsecutiveCommas(json))
            {
				Message = "JSON syntax error: Consecutive commas detected.";
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:VerifyFile [{path} JSON syntax error: Consecutive commas detected.]");
                return false;
            }

            try
            {
				JToken jsonResult = JToken.Parse(json);
				return true;
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
				if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:VerifyFile [{path} JSON syntax error: {ex.Message}]");
                Message = $"JSON syntax error: " + ex.Message;
				return false;
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:VerifyFile [{path} exception when reading JSON file: {ex}]");
                Message = $"JSON exception: " + ex.Message;
                return false;
            }
        }

		private bool HasConsecutiveCommas(string json)
		{
			// Remove all string literals so we don't match ",," inside strings.
			string stripped = Regex.Replace(json, @"""(\\.|[^""])*""", @"""""");

			// Detect both ",," and ", ," forms.
			return stripped.Contains(",,") || stripped.Contains(", ,");
		}

		private bool VerifyFile2(string path, out string json)
        {
            json = string.Empty;
            if(!File.Exists(path))
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.WARN, $"VerifyFile: File not found at path '{path}'.");
                return false;
            }

            try
            {
                json = Read(path);
                JToken.Parse(json); // Attempt to parse the JSON
				return true;
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.ERROR, $"VerifyFile: Invalid JSON format in file '{path}'. Error: {ex.ToString()}");
                return false;
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.ERROR, $"VerifyFile: Unexpected error while verifying file '{path}'. Error: {ex.ToString()}");
                return false;
            }
        }


        private string Read(string path)
        {
            string content = string.Empty;

            // For a null or blank path no read is attempted and an empty string is returned.
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Up to five attempts with 100 ms pauses, so a transient lock or missing file is
                // tolerated for roughly 400 ms before the last attempt rethrows to the caller.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        content = File.ReadAllText(path);

                        if (i > 0 && MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Read [{path} successfully read after {i} attempts.]");

                        break;
                    }
                    catch (FileNotFoundException)
                    {
                        if (i < 4)
                        {
                            if (MyLogger.ShouldILog)
                                MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Read [{path} not found, retrying...]");
                            Thread.Sleep(100);
                        }
                        else
                        {
                            if (MyLogger.ShouldILog)
                                MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:Read [{path} cannot be read due to file not found.]");
                            throw;
                        }
                    }
                    catch (IOException ex) when ((ex.HResult == unchecked((int)0x80070020))) // File in use
                    {
                        if (i < 4)
                        {
                            if (MyLogger.ShouldILog)
                                MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Read [{path} locked, retrying...]");
                            Thread.Sleep(100);
                        }
                        else
                        {

                            if (MyLogger.ShouldILog)
                                MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:Read [{path} cannot be read due to file lock.]");
                            throw;
                        }
                    }
                }
            }

            return content;
        }

		/// <summary>
		/// Extract layout objects from file, but limited set, no textform
		/// </summary>
		/// <returns></returns>
		public List<LayoutObject> ExtractKeysFromJsonString(string json)
		{
			List<LayoutObject> keys = new List<LayoutObject>();
			try
			{
				JObject jsonObject = Newtonsoft.Json.Linq.JObject.Parse(json);
				ExtractKeys(jsonObject, keys);
				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:ExtractKeys [File '{FullPath}' read, {keys.Count} objects]");
			}
			catch (Exception ex)
			{
				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:ExtractKeys [Error parsing JSON string ({json}): {ex}]");
                Message = "Error parsing JSON string";
			}

			return keys;
		}
		
		private void ExtractKeys(JToken token, List<LayoutObject> keys)
		{
			try
			{
				if (token.Type == JTokenType.Object)
				{
					// Extract the "key" value if it exists
					string vKey = string.Empty;
					string vType = string.Empty;
					// Key and type are reset for each item; the size defaults are declared outside
					// the items loop, so an item without its own rect inherits the prior item's
					// width and height.
					SKRect vRect = SKRect.Create(0, 0, 200, 100);
					int vWidth = 200;
					int vHeight = 100;
					// A root object without an "items" array makes the loop throw; the catch below
					// then records the message and keeps whatever objects were added before the
					// failure.
					JArray ja = (JArray)token["items"];
					foreach (JToken item in ja)
					{
						vKey = string.Empty;
						vType = string.Empty;
						List<layoutProperty> properties = new List<layoutProperty>();
						foreach (var property in item.Children<JProperty>())
						{
							if (property.Name == "key")
								vKey = property.Value.ToString();
							else if (property.Name == "type")
								vType = property.Value.ToString();
							else if (property.Name == "rect")
							{
								vRect = GetRect(property.Value);
								// The rect is read as x, y, width, height; e.g. [0, 0, 200, 50]
								// gives width 200 and height 50. A rect without exactly four
								// numbers yields SKRect.Empty, so size becomes 0 x 0.
								vWidth = (int)vRect.Width;
								vHeight = (int)vRect.Height;
							}
							else if (property.Name == "font")
							{
								foreach (var fontproperty in property.Value.Children<JProperty>())
								{
									if (fontproperty.Name == "size")
									{
										layoutProperty lp = layoutProperty.GetItemObject("fontsize");
										lp.Value = fontproperty.Value.ToString();
										properties.Add(lp);
									}

									if (fontproperty.Name == "weight")
									{
										layoutProperty lp = layoutProperty.GetItemObject("fontweight");
										lp.Value = fontproperty.Value.ToString();
										properties.Add(lp);
									}
								}
							}
							else
							{
								layoutProperty layoutProperty = layoutProperty.GetItemObject(property.Name);
								layoutProperty.Value = Convert.ToString(property.Value, System.Globalization.CultureInfo.InvariantCulture);
                                properties.Add(layoutProperty);

                            }
						}


						// Items are kept only when both key and type are non-empty; otherwise the
						// collected properties are dropped.
						if (!string.IsNullOrEmpty(vKey) && !string.IsNullOrEmpty(vType))
						{
							LayoutObject keyObject = new LayoutObject(vKey, vType, vWidth, vHeight, properties);
							keys.Add(keyObject);
						}
					}
				}
			}
			catch (Exception ex)
			{
                if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:ExtractKeys [Exception: {ex}]");
                Message = "Error extracting JSON data: " + ex.Message;
			}
		}
		
		private SKRect GetRect(JToken token)
		{
			// Each element is cast to int, so fractional coordinates are truncated and a
			// non-numeric element throws into ExtractKeys' catch.
			var values = token.Children<JValue>().Select(v => (int)v).ToList();
			if (values.Count == 4)
			{
				return SKRect.Create(values[0], values[1], values[2], values[3]);
			}
			return SKRect.Empty;
		}
		
		public string GetValue(string valuePath, JObject jsonObject = null)
		{
			if (string.IsNullOrWhiteSpace(valuePath))
				return string.Empty;

			// The path format is "object.property"; with no dot the property defaults to "value".
			// Anything after a second dot is ignored.
			string[] parts = valuePath.Split('.');
			string objectName = parts[0];         
			string propertyName = parts.Length > 1 ? parts[1] : "value";         

			// When no object is passed, the stored Json is parsed on every call, and invalid or
			// empty Json throws out of this method uncaught.
			if (jsonObject == null)
				jsonObject = Newtonsoft.Json.Linq.JObject.Parse(Json);

			// Find the "items" property, which is an array
			JArray itemsArray = (JArray)jsonObject["items"];
			// Font values live in the nested "font" object, so "fontsize" is looked up as
			// font.size after stripping the "font" prefix.
			if (propertyName == "fontsize" || propertyName == "fontwidth" || propertyName == "fontweight")
			{
				try
				{
					JToken jtoken = itemsArray.FirstOrDefault(i => (string)i["key"] == objectName);
					JToken jFontToken = jtoken["font"];
					JToken jValueToken = jFontToken[propertyName.Replace("font", "")];
					return jValueToken.ToString();
				}
				catch
				{
					return null;
				}
			}
			else
			{
				try
				{
					JToken jtoken = itemsArray.FirstOrDefault(i => (string)i["key"] == objectName);
					JToken jValueToken = jtoken[propertyName];
					return jValueToken.ToString();
				}
				catch
				{
					return null;
				}
			}
		}

		public delegate void FileChanged(LayoutFile ef);
		public event FileChanged FileChangedEvent;


		/// <summary>
		/// Subscribers tracks context IDs separately from the event; an ID is listed only once
		/// however often it attaches.
		/// </summary>
		public void Attach(string contextID, FileChanged changedEvent)
		{
			// Removing the handler before adding it keeps repeated Attach calls from registering
			// the same delegate twice, so it fires only once per change.
			FileChangedEvent -= changedEvent;
			FileChangedEvent += changedEvent;
            if (!Subscribers.Contains(contextID))
			{
				Subscribers.Add(contextID);
                if(MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Attach [{contextID} attached to '{FullPath}']");
            }
		}

		public void Detach(string contextID, FileChanged changedEvent)
		{
			FileChangedEvent -= changedEvent;
            if (Subscribers.Contains(contextID))
			{
				Subscribers.Remove(contextID);
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Detach [{contextID} detached from '{FullPath}']");
            }
		}

		~LayoutFile()
		{
			// Nothing is released when called from the finalizer, since the watcher and token are
			// managed objects.
			Dispose(false); // finalizer: unmanaged cleanup only
        }

        public void CreateFileWatcher()
        {
            // Any existing watcher is torn down first, so calling this twice does not leave two
            // watchers raising duplicate events.
            DisposeFileWatcher(false);
            int generation;
            lock (watcherLock)
            {
                generation = ++watcherGeneration;
            }
            if (FullPath == null)
                return;

            // Layouts under the plugin folder get no watcher, so edits to them are not picked up
            // until a new LayoutFile is created.
            if (FullPath.Contains(Tools.PluginPath))
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:CreateFileWatcher [Path: '{FullPath}'is a built-in layout, no file watcher created]");
                return;
            }

            try
            {
                // The watcher is built on a pool thread, so the constructor returns before
                // watching starts; exceptions thrown inside the lambda are logged there rather
                // than by the surrounding try.
                Task.Run(() =>
                {
                  try
                  {
                  lock (watcherLock)
                  {
                    // A later CreateFileWatcher or DisposeFileWatcher supersedes this request.
                    if (generation != watcherGeneration)
                        return;
                    watcher = new FileSystemWatcher();
                    // Specify the directory to watch
                    watcher.Path = Path.GetDirectoryName(FullPath);
                    // Specify which changes will trigger an event
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                    // Only watch this file
                    watcher.Filter = Path.GetFileName(FullPath);

                    // Subscribe to events
                    watcher.Changed += Watcher_Changed;
                    watcher.Deleted += Watcher_Deleted;
                    watcher.Renamed += Watcher_Renamed;
                    watcher.Created += Watcher_Created;

                    // Begin watching
                    watcher.EnableRaisingEvents = true;
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:CreateFileWatcher [Path: '{watcher.Path}' Filter: '{watcher.Filter}']");
                  }
                  }
                  catch (Exception ex)
                  {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:CreateFileWatcher [{FullPath} Exception: {ex.ToString()}]");
                  }
                });
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:CreateFileWatcher [{FullPath} Exception: {ex.ToString()}]");
            }
        }

        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Watcher_Created ['{e.FullPath}']");
            PushWait();
        }

        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Watcher_Renamed ['{e.OldName}' => '{e.Name}']");
            PushWait();
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Watcher_Changed ['{e.FullPath}']");

            PushWait();
        }

        private void Watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Watcher_Deleted ['{e.FullPath}']");

            PushWait();
        }
                
        private void PushWait()
        {
            try
            {
                // The previous token is cancelled before the new one is created, so an older wait
                // thread wakes early, sees cancellation and returns without reloading. Only the
                // newest thread reaches GetFileData.
                DisposeWaitThread();
                WaitForFileChangesToStabilizeToken = new CancellationTokenSource();
                WaitThread = new Thread(WaitForFileChangesToStabilize);
                WaitThread.Start(WaitForFileChangesToStabilizeToken.Token);
            }
            catch (ThreadStateException ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:PushWait [Exception: {ex.ToString()}]");
            }
        }
        private void DisposeWaitThread()
        {
            try
            {
                WaitForFileChangesToStabilizeToken?.Cancel();
                WaitForFileChangesToStabilizeToken?.Dispose();
            }
            catch { }
        }

        private FileSystemWatcher watcher;
        private readonly object watcherLock = new object();
        private int watcherGeneration;
        private CancellationTokenSource WaitForFileChangesToStabilizeToken;
        private Thread WaitThread;
        private void WaitForFileChangesToStabilize(object token)
        {

            try
            {
                var cancellationToken = (CancellationToken)token;

                // Debounce window: each watcher event cancels the previous wait and starts a new
                // one, so the reload runs only once no event has arrived for 250 ms. A burst of
                // saves 100 ms apart therefore produces a single reload about 250 ms after the
                // last one.
                WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(250));
                // WaitAny returns either on the timeout or when the token is cancelled; the
                // explicit check tells the two apart, because only a timeout means the file has
                // been quiet long enough.
                if (cancellationToken.IsCancellationRequested)
                {
                    // Canceled dont proceed with half object.
                    return;
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (InvalidOperationException)
            {
                return;
            }
            catch (Exception ex)
            {
                // An other exception occurred that we did not expect, abort without data
                MyLogger.Log(TracingLevel.WARN, $"LayoutFile:Watcher_Stable [WaitAny.Exception: {ex}]");
                return;
            }
            try
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Watcher_Stable [File '{FileName}' changes hopefully stabilized, checking file...]");
                
                // GetFileData replaces Json, LayoutObjects, IsFound and IsVerifiedOK in place, and
                // subscribers are then notified with this same instance, so handlers read the
                // refreshed state from it.
                GetFileData(FullPath);
                FileChangedEvent?.Invoke(this);               
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, $"LayoutFile:WaitFileStabilize ['{FileName}' Exception:{ex.ToString()}]");
            }

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:Watcher_Stable [File '{FileName}' thread end]");
        }


        public void DisposeFileWatcher(bool log = true)
        {
            lock (watcherLock)
            {
            watcherGeneration++;
            if (watcher != null)
            {
                if(log)
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"LayoutFile:DisposeFileWatcher [Path: '{watcher.Path}' Filter: '{watcher.Filter}']");
                try
                {
                    // Raising is disabled before handlers are detached and the watcher is
                    // disposed, so no further events queue reloads during teardown.
                    watcher.EnableRaisingEvents = false;
                    watcher.Changed -= Watcher_Changed;
                    watcher.Deleted -= Watcher_Deleted;
                    watcher.Renamed -= Watcher_Renamed;
                    watcher.Created -= Watcher_Created;

                    watcher.Dispose();
                    watcher = null;
                }
                catch
                {
                }
            }
            }
        }

        #region IDisposable Support
        public override string ToString()
        {
            return FullPath;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Disposal stops the watcher and cancels a pending wait, so no reload or
                // FileChangedEvent follows Dispose unless a reload was already past its wait.
                if (disposing)
                {
                    // Dispose managed objects
                    DisposeFileWatcher();
                    DisposeWaitThread();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // Public implementation of Dispose pattern
            Dispose(true);
        }
        #endregion

    }
}
