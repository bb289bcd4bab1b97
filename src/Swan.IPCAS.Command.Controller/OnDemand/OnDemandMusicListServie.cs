/*
 * Answers terminal on-demand requests for media listings: a total media count, a flat list of
 * every library's media, pages of all media in UTF-8 or GB2312, pages of media libraries, and
 * pages of one library's media. HandleMessage hands each incoming packet to every handler in turn,
 * and each handler checks the request itself and returns early when it does not match. Handlers
 * read the sources id and payload through CommandHandler and fetch data from services resolved
 * through App. They build the reply bytes, wrap them with OnDemandBuilder and pass them to
 * SendMessages, which delivers them to the client from a background task.
 */
using Furion;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Database;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Services.Medias;
using Swan.IPCAS.Server.Services.Network;
using System.Net;
using System.Text;

namespace Swan.IPACS.Command.Controller.OnDemand
{
	public class OnDemandMusicListServie : IOnDemandService
	{

		readonly ILogger<OnDemandPlayService> logger;
		/// <summary>
		/// These labels are compared by value in MusicListPage and BuildMuiscFrame1 to choose the
		/// subcommand and name encoding; the GB2312 value is also passed to Encoding.GetEncoding.
		/// </summary>
		string UTF8 = "UTF8";
		string GB2312 = "GB2312";
		public OnDemandMusicListServie(ILogger<OnDemandPlayService> logger)
		{
			this.logger = logger;
		}
		/// <summary>
		/// The endpoint is passed along, but every reply is addressed by the sources id taken from
		/// the message, not by the endpoint.
		/// </summary>
		public void HandleMessage(byte[] message, IPEndPoint iPEndPoint)
		{
			MusicListUTF8(iPEndPoint,message);
			MusicListGB2312(iPEndPoint,message);
			MenuListPage(iPEndPoint, message);
			MusicListPage(iPEndPoint,message);
			MusicListCount(iPEndPoint,message);

		}
		/// <summary>
		/// 声请音乐总数
		/// </summary>
		/// <param name="iPEndPoint"></param>
		/// <param name="message"></param>
		private void MusicListCount(IPEndPoint iPEndPoint, byte[] message)
		{
			var requestData = CommandHandler.GetData(message);
			// An empty payload gets no reply instead of failing on requestData[0].
			if (requestData.Length < 1) return;
			var subCmd = requestData[0];
			int sourcesId = CommandHandler.GetSourcesId(message);
			if (subCmd == OnDemandSubCmd.MusicCount)
			{
				var medialService = App.GetService<IMediumService>();
				var medialibs = medialService.GetExistMedia();
				int count = medialibs.Count();
				// The count goes out as two bytes, high byte first: 300 media gives 0x01, 0x2C.
				var data = new byte[3];
				data[0] = subCmd;
				data[1] = (byte)(count >> 8);
				data[2] = (byte)count;
				var response = OnDemandBuilder.CreateMessage(sourcesId, data);
				logger.LogDebug($"请求音乐数量,count:{count}:");
				SendMessages(sourcesId, response);
			}
		}
		/// <summary>
		/// Returns at once; the messages are sent in order on a pool thread, 10 ms apart, so the
		/// caller cannot see when sending finishes or whether it failed.
		/// </summary>
		private void SendMessages(int idAddress, params byte[][] messages)
		{
			Task.Run(async () =>
			{
				for (int i = 0; i < messages.Length; i++)
				{
					var data = messages[i];
					ConnectionPool.GetInstance().SendCommand(data, Swan.IPCAS.Protobuf.TargetType.Client, idAddress);
					await Task.Delay(10); //延迟10祕，以保证终端正确接收

				}
			});
		}
		private void MusicListUTF8(IPEndPoint senderIp, byte[] message)
		{
			if (!OnDemandFilter.IsGetMuiscListUTF8(message)) return;
			logger.LogDebug("音乐列表" + UTF8);
			int sourcesId = CommandHandler.GetSourcesId(message);
			
			var data = CommandHandler.GetData(message);
			// A payload holding only the subcommand asks for the full list. Three bytes
			// (subcommand, pageIndex, pageSize) is a paged request, and any other length gets no
			// reply.
			if (data.Length == 1)
			{
				var musicFiles = GetMusicListFileData();
				var responses = OnDemandBuilder.CreateMessages(musicFiles, OnDemandSubCmd.MusicListUTF8, sourcesId);
				SendMessages(sourcesId, responses.ToArray());
			}
			else if (data.Length == 3)
			{
				MusicListPage(senderIp, message, UTF8);
			}

		}
		private void MusicListGB2312(IPEndPoint senderIp, byte[] message)
		{
			if (!OnDemandFilter.IsGetMuiscListGB2312(message)) return;
			logger.LogDebug("音乐列表" + GB2312);
			var data = CommandHandler.GetData(message);
			// Only the paged three-byte form is answered for GB2312.
			if (data.Length == 3)
			{
				MusicListPage(senderIp, message, GB2312);
			}

		}

		/// <summary>
		/// Frame numbers start at 1 and keep counting across libraries without restarting. A media
		/// that belongs to two libraries yields two entries that differ in frame and library id.
		/// </summary>
		private List<byte[]> GetMusicListFileData()
		{
			var medialibServices = App.GetService<IMedialibService>();
			var medialibs = medialibServices.GetAll();

			int nFrame = 1;
			List<byte[]> musicFiles = new List<byte[]>();
			foreach (var medialib in medialibs)
			{
				foreach (var meidas in medialib.MediaList)
				{

					musicFiles.Add(CreateMusicSubMsg(meidas.Media.IdCode, meidas.Media.MediaName, nFrame++, medialib.Id));
				}
			}

			return musicFiles;
		}

		/// <summary>
		///构建一个列表数据
		/// </summary>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="frame"></param>
		/// <returns></returns>
		private byte[] CreateMusicSubMsg(int id, string name, int frame, int pid = 0)
		{
			// Layout: subcommand, then frame number, library id, media id and name byte count,
			// each written with Convert2bit, then the UTF-8 name bytes.
			List<byte> musicData = new List<byte>();
			musicData.Add(OnDemandSubCmd.MusicListUTF8);                    //子命令音乐列表
			musicData.AddRange(CommandHandler.Convert2bit(frame));          //frame number
			musicData.AddRange(CommandHandler.Convert2bit(pid));            //media library index
			musicData.AddRange(CommandHandler.Convert2bit(id));             //media id

			var utf8Name = Encoding.UTF8.GetBytes(name);
			// This is a byte count, not a character count: two Chinese characters encode to 6
			// UTF-8 bytes.
			musicData.AddRange(CommandHandler.Convert2bit(utf8Name.Length));
			musicData.AddRange(utf8Name);
			return musicData.ToArray();
		}

		/// <summary>
		/// 处理音乐分页请求
		/// </summary>
		/// <param name="iPEndPoint"></param>
		/// <param name="requestMessage"></param>
		void MusicListPage(IPEndPoint iPEndPoint, byte[] requestMessage, string encoding)
		{
			var mediumServices = App.GetRequiredService<IMediumService>();
			int sourcesId = CommandHandler.GetSourcesId(requestMessage);
			var data = CommandHandler.GetData(requestMessage);
			// Needs the subcommand plus one byte each for pageIndex and pageSize, so both values
			// range from 0 to 255.
			if (data.Length < 3) return;

			//取出终端发送的pageIndex,pageSize参数
			int pageIndex = data[1];                                               //页码
			int pageSize = data[2];                                                //每页数量

			var medias = mediumServices.GetExistMedia();

			// A page past the end is moved to the last page. With 25 media, pageSize 10 and
			// pageIndex 5, 25 < 50, so pageIndex becomes 24 / 10 = 2 and items 20 to 24 are
			// returned.
			if (medias.Count < pageIndex * pageSize)
			{
				// A pageSize of 0 never gets here, because the count cannot be below 0. With no
				// media, (0 - 1) / pageSize truncates to 0 and an empty page is sent.
				pageIndex = (medias.Count - 1) / pageSize;
			}

			var mediaPage = medias.Skip(pageIndex * pageSize)
							.Take(pageSize);
			logger.LogDebug($"total:{medias.Count},pageIndex:{pageIndex},pageSize:{pageSize},count:{mediaPage.Count()}");
			List<byte> responseData = new List<byte>();
			if (encoding == UTF8)
				responseData.Add(OnDemandSubCmd.MusicListUTF8);
			else if (encoding == GB2312)
				responseData.Add(OnDemandSubCmd.MusicListGB2312);
			// The possibly adjusted index is echoed, so the terminal learns which page it actually
			// received.
			responseData.Add((byte)pageIndex);                                                          //页码
			responseData.Add((byte)mediaPage.Count());                                                  //一页中媒体数量
			int nframe = 1;
			foreach (var media in mediaPage)
			{
				responseData.AddRange(BuildMuiscFrame1(media, encoding));

				nframe++;
			}
			var musicPlayResponse = OnDemandBuilder.CreateMessage(sourcesId, responseData.ToArray());
			SendMessages(sourcesId, musicPlayResponse);

		}
		/// <summary>
		/// Frame layout: a length field, the media IdCode, then the name bytes in the requested
		/// encoding.
		/// </summary>
		byte[] BuildMuiscFrame1(Media media, string encoding)
		{
			List<byte> musicData = new List<byte>();
			byte[]? nameData = null;
			if (encoding == UTF8)
				nameData = Encoding.UTF8.GetBytes(media.MediaName);
			else if (encoding == GB2312)
			{
				// On .NET Core, GetEncoding("GB2312") succeeds only after a code-pages encoding
				// provider has been registered; otherwise it throws.
				Encoding gbk = Encoding.GetEncoding(GB2312);
				nameData = gbk.GetBytes(media.MediaName);
			}
			else
			{
				throw new Exception("不支持的字符格式");
			}
			// The length covers the name bytes plus 2: a 3-byte UTF-8 name gives 5.
			int songLength = nameData.Length + 2;
			musicData.AddRange(CommandHandler.Convert2bit(songLength));
			musicData.AddRange(CommandHandler.Convert2bit(media.IdCode));
			musicData.AddRange(nameData);
			return musicData.ToArray();
		}

		/// <summary>
		/// 处理媒体库列表分页
		/// </summary>
		/// <param name="iPEndPoint"></param>
		/// <param name="requestMessage"></param>
		void MenuListPage(IPEndPoint iPEndPoint, byte[] requestMessage)
		{
			var medialibService = App.GetService<IMedialibService>();
			// The filter decides whether this packet is a library page request; the service is
			// resolved before that check either way.
			if (!OnDemandFilter.IsGetMenuListPage(requestMessage)) return;
			logger.LogDebug($"媒体库列表分页{OnDemandSubCmd.MenuList}");
			int sourcesId = CommandHandler.GetSourcesId(requestMessage);
			var data = CommandHandler.GetData(requestMessage);

			if (data.Length < 3) return;

			// Library pages use the same rule as media pages: an index past the end is replaced by
			// (count - 1) / pageSize.
			int pageIndex = data[1];
			int pageSize = data[2];
			var medialibs = medialibService.GetAll();

			if (medialibs.Count < pageIndex * pageSize)
			{
				pageIndex = (medialibs.Count - 1) / pageSize;
			}
			var medialibsPage = medialibs.Skip(pageIndex * pageSize)
							.Take(pageSize);
			List<byte> responseData = new List<byte>();
			responseData.Add(OnDemandSubCmd.MenuList);
			responseData.Add((byte)pageIndex);
			responseData.Add((byte)medialibsPage.Count());  //一页中媒体库数量
			foreach (var medialib in medialibsPage)
			{
				responseData.AddRange(BuildMenuFrame(medialib));
			}
			var musicPlayResponse = OnDemandBuilder.CreateMessage(sourcesId, responseData.ToArray());
			SendMessages(sourcesId, musicPlayResponse);

		}



		byte[] BuildMenuFrame(Medialib medialib)
		{
			List<byte> musicData = new List<byte>();
			// Library names are always encoded as GB2312, whatever encoding the terminal uses for
			// media lists.
			var gbk = Encoding.GetEncoding("GB2312");
			var nameData = gbk.GetBytes(medialib.Name);
			// The length covers the name bytes plus 4, the id here being written with Convert4bit:
			// a 6-byte name gives 10.
			int menuLength = nameData.Length + 4;
			musicData.AddRange(CommandHandler.Convert2bit(menuLength));
			musicData.AddRange(CommandHandler.Convert4bit(medialib.Id));
			musicData.AddRange(nameData);
			return musicData.ToArray();
		}

		/// <summary>
		/// 处理媒体库中媒体列表分页
		/// </summary>
		/// <param name="iPEndPoint"></param>
		/// <param name="requestMessage"></param>
		void MusicListPage(IPEndPoint iPEndPoint, byte[] requestMessage)
		{
			var medialibService = App.GetService<IMedialibService>();
			if (!OnDemandFilter.IsGetMusicListPage(requestMessage)) return;
			logger.LogDebug($"音乐列表分页{OnDemandSubCmd.MusicListPage}");
			int sourcesId = CommandHandler.GetSourcesId(requestMessage);
			var data = CommandHandler.GetData(requestMessage);
			// The payload is the subcommand, then a library id decoded from bytes 1 to 4, then
			// pageIndex at byte 5 and pageSize at byte 6.
			if (data.Length < 7) return;

			//取出媒体库ID和终端发送的pageIndex,pageSize参数
			byte[] medialibIdData = data[1..5];
			int medialibId = CommandHandler.Convert4bitBack(medialibIdData);

			int pageIndex = data[5];                                               //页码
			int pageSize = data[6];

			var medialib = medialibService.GetById(medialibId);
			// An unknown library id produces no reply at all.
			if (medialib == null) return;
			// Paging here counts only the chosen library's media, with the same move to the last
			// page as the other handlers.
			if (medialib.MediaList.Count() < pageIndex * pageSize)
			{
				pageIndex = (medialib.MediaList.Count() - 1) / pageSize;
			}

			var mediaPage = medialib.MediaList.Skip(pageIndex * pageSize)
							.Take(pageSize);
			List<byte> responseData = new List<byte>();
			responseData.Add(OnDemandSubCmd.MusicListPage);
			responseData.Add((byte)pageIndex);                                                          //页码
			responseData.Add((byte)mediaPage.Count());                                                  //一页中媒体数量

			foreach (var meidaLibMedia in mediaPage)
			{
				responseData.AddRange(BuildMuiscFrame(meidaLibMedia.Media));
			}
			var musicPlayResponse = OnDemandBuilder.CreateMessage(sourcesId, responseData.ToArray());
			SendMessages(sourcesId, musicPlayResponse);

		}


		/// <summary>
		/// GB2312 form of BuildMuiscFrame1 with the same layout, used for pages of a single
		/// library's media.
		/// </summary>
		byte[] BuildMuiscFrame(Media media)
		{
			List<byte> musicData = new List<byte>();
			var gbk = Encoding.GetEncoding("GB2312");
			var nameData = gbk.GetBytes(media.MediaName);
			int songLength = nameData.Length + 2;
			musicData.AddRange(CommandHandler.Convert2bit(songLength));
			musicData.AddRange(CommandHandler.Convert2bit(media.IdCode));
			musicData.AddRange(nameData);
			return musicData.ToArray();
		}

	}
}
