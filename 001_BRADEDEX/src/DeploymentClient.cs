using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using BRADEDEX.Utils.HttpUtils;
using BRADEDEX.Utils.FileHasher;

namespace BRADEDEX
{
	namespace Deployment
	{
		internal class DeploymentClient
		{
			/// <summary>
			/// List of possible return values
			/// </summary>
			public enum returnvalues
			{ 
				UPDATE_AVAILABLE = 0,
				NO_UPDATE_AVAILABLE = 1,
				CONNECTION_ERROR = 2,
				FILE_NOT_FOUND = 3,
				GENERAL_ERROR = 4
			}

			public event DeploymentProgressHandler StartUpdate;
			public event DeploymentProgressHandler StartDownloadFile;
			public event DeploymentProgressHandler DownloadStateChanged;
			public event EventHandler UpdateComplete;
			public event EventHandler ConnectionError;

			private string _s_Productname;
			private string _s_ReleaseServer;
			private string _s_FileRootDirectory;
			private string _s_ApplicationRootDirectory;
			private string _s_downloadlink;
			private bool _b_restart_application;
			private DeploymentInfo _di_RequiredFiles;

			public bool restart_application
			{
				get
				{
					return _b_restart_application;
				}
			}

			/// <summary>
			/// Constructor
			/// </summary>
			public DeploymentClient(string s_ProductName, string s_ReleaseServer, string s_ApplicationRootDirectory, string s_FileRootDirectory)
			{
				_s_Productname = s_ProductName;
				_s_ReleaseServer = s_ReleaseServer;
				_s_ApplicationRootDirectory = s_ApplicationRootDirectory;
				_s_FileRootDirectory = s_FileRootDirectory;
			}
			
			/// <summary>
			/// Download the management files and read all necessary informations that describe the newest allowed 
			/// version of every file of the application.
			/// 
			/// This function is only called internally.
			/// </summary>
			private DeploymentInfo Get_DeploymentInfo()
			{
				//Create tmp Directory if it not exists
				if (!Directory.Exists(_s_FileRootDirectory + "\\tmp"))
				{
					Directory.CreateDirectory(_s_FileRootDirectory + "\\tmp");
					Console.WriteLine("Directory " + _s_FileRootDirectory + "\\tmp created!");
				}

				//Create file downloader
				FileDownloader fd = new FileDownloader();
				
				try
				{
					//Delete old deployment.xml file if it exists
					if (File.Exists(_s_FileRootDirectory + "\\tmp\\deployment.xml"))
					{
						File.Delete(_s_FileRootDirectory + "\\tmp\\deployment.xml");
					}

					//Download and save newest deployment.xml file
					fd.Download(_s_ReleaseServer + "/" + _s_Productname + "/deployment.xml", _s_FileRootDirectory + "\\tmp\\deployment.xml");
				}
				catch (Exception e)
				{
					Console.WriteLine("Could not download file -> " + e.Message);
					throw e;
				}
				
				//Create XML deserializer
				System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(DeploymentInfo));

				//Reader object
				TextReader tr;

				//Tmp object of deployment info class
				DeploymentInfo di;

				//Open xml file
				tr = new StreamReader(_s_FileRootDirectory + "\\tmp\\deployment.xml");

				try
				{
					//Do deserialization
					di = (DeploymentInfo)xs.Deserialize(tr);
				}
				finally
				{
					//Close file
					tr.Close();
				}

				//Set required files
				this._di_RequiredFiles = di;

				//Delete deployment xml file
				File.Delete(_s_FileRootDirectory + "\\tmp\\deployment.xml");

				//Return deployment info object
				return di;
			}

			/// <summary>
			/// Generates the MD5 of the given file and compares it against the given MD5.
			/// </summary>
			private bool CheckFileVersion(string s_FileName, string s_Md5)
			{
				try
				{
					//Get MD5 of local file
					string s_md5 = FileHasher.GetMD5Hash(s_FileName).ToUpper();

					//Echo MD5 to console
					Console.WriteLine("Md5 of " + s_FileName + " is: " + s_md5);

					//MD5 equals given MD5
					if (s_md5 == s_Md5)
					{
						Console.WriteLine("File is up to date!");
						return true;
					}
					else
					{
						Console.WriteLine("File is not up to date!");
						return false;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("Could not calculade md5 -> " + e.Message);

					//In case of an exception always download the file!
					return false;
				}
			}

			/// <summary>
			/// Checks that the target, temporary and directory paths of a required file stay inside their root directories.
			/// </summary>
			private bool IsInsideRoot(string realRootDirectory, RequiredFiles rf)
			{
				bool parentLocation = rf.s_location.StartsWith("\\..\\");
				string baseDirectory = parentLocation ? realRootDirectory + "\\..\\" : realRootDirectory;
				string fileBaseDirectory = parentLocation ? _s_FileRootDirectory + "\\..\\" : _s_FileRootDirectory;

				return IsInside(baseDirectory, realRootDirectory + rf.s_location + rf.s_name)
					&& IsInside(realRootDirectory + "\\tmp", realRootDirectory + "\\tmp\\" + rf.s_name)
					&& IsInside(fileBaseDirectory, _s_FileRootDirectory + rf.s_location);
			}

			/// <summary>
			/// Returns true if the given path resolves to the base directory or a path below it.
			/// </summary>
			private static bool IsInside(string baseDirectory, string path)
			{
				try
				{
					string fullBase = Path.GetFullPath(baseDirectory.TrimEnd('\\', '/') + "\\");
					string fullPath = Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
					return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
				}
				catch (Exception)
				{
					return false;
				}
			}

			/// <summary>
			/// Check if there are updates available.
			/// </summary>
			/// <returns>0 = Updates available | 1 = No updated available | 2 = Not connected to Internet |3 = Update file not found | 4 = General error</returns>
			public returnvalues Check_Updates()
			{
				bool checkback = false;
				DeploymentInfo di = null;

				//Does an update of the deployment manager class
				try
				{
					di = Get_DeploymentInfo();
				}
				catch (WebException e)
				{

					if(e.Status == WebExceptionStatus.NameResolutionFailure)
					{
						return returnvalues.CONNECTION_ERROR;
					}
					else
					{
						return returnvalues.FILE_NOT_FOUND;
					}
				}
				catch (Exception)
				{
					return returnvalues.FILE_NOT_FOUND;
				}

				//Save download link in private var
				this._s_downloadlink = di.s_downloadlink;

				//Are we responsible for the file?
				if (di.s_productname == _s_Productname)
				{
					//Loop through all required files
					foreach (RequiredFiles rf in di.requiredfiles)
					{
						//Determine local root directory
						string realRootDirectory;

						//If it's the application root directory
						if(rf.s_location.StartsWith("\\..\\"))
						{
							realRootDirectory = _s_ApplicationRootDirectory;
						}
						//If it's the files root directory
						else
						{
							realRootDirectory = _s_FileRootDirectory;
						}
						
						//Does MD5 file exists and is up to date?
						if (CheckFileVersion(realRootDirectory + rf.s_location + rf.s_name, rf.s_md5) == false)
						{
							//Check if download is necessary
							checkback = true;
							//Restart application?
							if (Convert.ToBoolean(rf.s_restart))
							{
								//set self restart value to true
								_b_restart_application = true;
							}
						}
					}
				}
				//Set back return value
				if (checkback)
				{
					//Return update available
					return returnvalues.UPDATE_AVAILABLE;
				}
				else
				{
					//Return no update available
					return returnvalues.NO_UPDATE_AVAILABLE;
				}
			}

			/// <summary>
			/// Returns the download link to the installer.
			/// </summary>
			public string GetDownloadLink()
			{
				return this._s_downloadlink;
			}

			/// <summary>
			/// Run Update in different thread.
			/// </summary>
			/// <param name="b_self_update">Update yourself?</param>
			public void UpdateAsync(bool b_self_update)
			{
				ThreadPool.QueueUserWorkItem(new WaitCallback(WaitCallbackMethod), b_self_update);
			}

			/// <summary>
			/// WaitCallback handler method.
			/// This method is called in another thread.
			/// </summary>
			private void WaitCallbackMethod(object data)
			{
				Boolean selfupdate = Convert.ToBoolean(data);

				//Call update
				this.Update(selfupdate);
			}

			/// <summary>
			/// Main update method.
			/// </summary>
			/// <param name="b_self_update">Update yourself?</param>
			public void Update(bool b_self_update)
			{
				//Get all necessary data
				DeploymentInfo di;
				bool b_failed = false;
				try
				{
					di = Get_DeploymentInfo();
				}
				catch (Exception)
				{
					if (ConnectionError != null)
					{
						ConnectionError(this, new EventArgs());
					}
					return;
				}

				//Check if the file is compatible
				if (di.s_fileversion == "0.1")
				{
					//Are we responsible for the file?
					if (di.s_productname == _s_Productname)
					{
						//counter and string
						string[] s_strFilesToDownload = new string[0];
						long l_counter = 0;

						//Loop through all files that need to be updated
						for (int i = 0; i < di.requiredfiles.Length; i++)
						{
							//Get actual file
							RequiredFiles rf = di.requiredfiles[i];

							//Determine local root directory
							string realRootDirectory;

							//If it's the application root directory
							if(rf.s_location.StartsWith("\\..\\"))
							{
								realRootDirectory = _s_ApplicationRootDirectory;
							}
							//If it's the files root directory
							else
							{
								realRootDirectory = _s_FileRootDirectory;
							}

							//Skip files whose location leaves the root directory
							if (!IsInsideRoot(realRootDirectory, rf))
							{
								continue;
							}

							//Does MD5 file exists and is up to date?
							if (CheckFileVersion(realRootDirectory + rf.s_location + rf.s_name, rf.s_md5) == false)
							{
								//Save file name in array
								Array.Resize<string>(ref s_strFilesToDownload, s_strFilesToDownload.Length + 1);
								s_strFilesToDownload[s_strFilesToDownload.Length - 1] = rf.s_name;

								//Add file size to counter
								l_counter = l_counter + Convert.ToInt64(rf.s_size);

								//Check if file location all ready exists, if not try to create
								if (!Directory.Exists(_s_FileRootDirectory + rf.s_location))
								{
									Directory.CreateDirectory(_s_FileRootDirectory + rf.s_location);
								}
							}
						}

						//Send event if necessary
						if (StartUpdate != null)
						{ 
							DeploymentClientEventArgs dcea = new DeploymentClientEventArgs(s_strFilesToDownload);
							StartUpdate(this, dcea);
						}

						//Loop through all files that need to be updated
						for (int i = 0; i < di.requiredfiles.Length; i++)
						{
							//Get actual file
							RequiredFiles rf = di.requiredfiles[i];

							//Determine local root directory
							string realRootDirectory;

							//If it's the application root directory
							if(rf.s_location.StartsWith("\\..\\"))
							{
								realRootDirectory = _s_ApplicationRootDirectory;
							}
							//If it's the files root directory
							else
							{
								realRootDirectory = _s_FileRootDirectory;
							}

							//Skip files whose location leaves the root directory
							if (!IsInsideRoot(realRootDirectory, rf))
							{
								Console.WriteLine("Invalid location for file " + rf.s_name);
								continue;
							}

							//Does MD5 file exists and is up to date?
							if (CheckFileVersion(realRootDirectory + rf.s_location + rf.s_name, rf.s_md5) == false)
							{
								//Get new FileDownloader
								FileDownloader fd = new FileDownloader();

								//Info progress handler
								fd.ProgressChanged += new DownloadProgressHandler(fd_ProgressChanged);

								try
								{
									//Send event if necessary
									if (StartDownloadFile != null)
									{
										DeploymentClientEventArgs dcea = new DeploymentClientEventArgs(rf.s_name);
										StartDownloadFile(this, dcea);
									}

									//Delete old temporary downloaded files if it exists
									if (File.Exists(realRootDirectory + "\\tmp\\" + rf.s_name))
									{
										File.Delete(realRootDirectory + "\\tmp\\" + rf.s_name);
									}

									//Download and save file
									fd.Download(_s_ReleaseServer + "/" + _s_Productname + "/" + rf.s_version + "/" + rf.s_name, realRootDirectory + "\\tmp\\" + rf.s_name);

									//If it is not a self update then remove bakup and copy current file and rename new file
									if (!b_self_update)
									{
										File.Delete(realRootDirectory + rf.s_location + rf.s_name);
										File.Move(realRootDirectory + "\\tmp\\" + rf.s_name, realRootDirectory + rf.s_location + rf.s_name);
									}
									else //otherwise backup current file and move new one (don't delete current one)
									{
										File.Delete(realRootDirectory + rf.s_location + rf.s_name + "_");
										if (File.Exists(realRootDirectory + rf.s_location + rf.s_name))
										{
											File.Move(realRootDirectory + rf.s_location + rf.s_name, realRootDirectory + rf.s_location + rf.s_name + "_");
										}
										File.Move(realRootDirectory + "\\tmp\\" + rf.s_name, realRootDirectory + rf.s_location + rf.s_name);
									}
								}
								catch (Exception e)
								{
									Console.WriteLine("Could not download file " + rf.s_name + " ->" + e.Message);
									b_failed = true;
								}
							}
							else //File is up to date
							{
								Console.WriteLine("File " + rf.s_name + " is up to date!");
							}
						}
					}
					else
					{//Not responsible for this file
						Console.WriteLine("This file was not made for " + di.s_productname);
					}
				}
				else
				{//unsupported file version
					Console.WriteLine("Could not handle file version " + di.s_fileversion);
				}

				//Raise event after all updates are done, or tell that a file could not be updated
				if (b_failed)
				{
					if (ConnectionError != null)
					{
						ConnectionError(this, new EventArgs());
					}
				}
				else if (UpdateComplete != null)
				{
					UpdateComplete(this, new EventArgs());
				}
			}

			/// <summary>
			/// Raises events to notify that the download of a file has reached at a certain point.
			/// </summary>
			private void fd_ProgressChanged(object sender, DownloadEventArgs e)
			{
				//Check if someone registered on my event
				if (DownloadStateChanged != null)
				{
					double d = ((double)e.CurrentFileSize / (double)e.TotalFileSize)*100;

					DeploymentClientEventArgs dcea = new DeploymentClientEventArgs((int)d);
					DownloadStateChanged(this, dcea);
				}
			}

		}
		public class DeploymentClientEventArgs : EventArgs
		{
			private string[] files;
			private int percent_done;
			private string filename;

			public DeploymentClientEventArgs(string[] files)
			{
				this.files = files;
			}

			public DeploymentClientEventArgs(int percent_done)
			{
				this.percent_done = percent_done;
			}

			public DeploymentClientEventArgs(string filename)
			{
				this.filename = filename;
			}

			public string[] Files
			{
				get
				{
					return files;
				}
				set
				{
					files = value;
				}
			}

			public string FileName
			{
				get
				{
					return filename;
				}
				set
				{
					filename = value;
				}
			}

			public int PercentDone
			{
				get
				{
					return percent_done;
				}
				set
				{
					percent_done = value;
				}
			}
		}
		/// <summary>
		/// Main class to deserialize the deploy.xml from the server
		/// </summary>
		[XmlRoot("DownloadInfo")]
		public class DeploymentInfo
		{
			System.Collections.ArrayList listData;

			[XmlElement("FileVersion")]
			public string s_fileversion;

			[XmlElement("ProductName")]
			public string s_productname;

			[XmlElement("ReleaseVersion")]
			public string s_releaseversion;

			[XmlElement("DownloadLink")]
			public string s_downloadlink;

			[XmlElement("RequiredFiles")]
			public RequiredFiles[] requiredfiles
			{
				get
				{
					//Create tmp array
					RequiredFiles[] listArray = new RequiredFiles[this.listData.Count];
					//Copy all values their
					this.listData.CopyTo(listArray);
					//Return values
					return listArray;
				}
				set
				{
					//Break if stream is empty
					if (value == null) return;
					//Clear all current elements
					this.listData.Clear();
					//Loop through all required files
					foreach (RequiredFiles rf in value)
					{
						//Add different switches
						this.listData.Add(rf);
					}
				}
			}

			/// <summary>
			/// Add a new required file object.  This method is not used by XmlSerializer.
			/// </summary>
			/// <param name="reqf">required file object</param>
			public int AddRequiredFile(RequiredFiles reqf)
			{
				//Return pointer of required file object
				return listData.Add(reqf);
			}

			/// <summary>
			/// Constructor.
			/// </summary>
			public DeploymentInfo()
			{
				this.listData = new System.Collections.ArrayList();
			}
		}

		public class RequiredFiles
		{
			// Private Class variables
			private System.Collections.ArrayList listData;

			[System.Xml.Serialization.XmlElement("Name")]
			public string s_name;

			[System.Xml.Serialization.XmlElement("Location")]
			public string s_location;

			[System.Xml.Serialization.XmlElement("Version")]
			public string s_version;

			[System.Xml.Serialization.XmlElement("Description")]
			public string s_description;

			[System.Xml.Serialization.XmlElement("Restart")]
			public string s_restart;

			[System.Xml.Serialization.XmlElement("Size")]
			public string s_size;

			[System.Xml.Serialization.XmlElement("Md5")]
			public string s_md5;

			/// <summary>
			/// Default constructor always needed by XmlSerializer.
			/// </summary>
			public RequiredFiles()
			{
				this.listData = new System.Collections.ArrayList();
			}

			public RequiredFiles(string Name)
			{
				this.listData = new System.Collections.ArrayList();
				this.s_name = Name;
			}
		}
	}
}
