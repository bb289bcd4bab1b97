/*
 * Exposes the group RPC service: it creates, updates and deletes groups of terms, changes the
 * group volume, answers group and term queries, and streams status updates and periodic snapshots
 * to clients. Each call resolves its group, term, command and repository services from a service
 * scope that the controller creates in its constructor and releases in Dispose. Saving, updating
 * and deleting a group also reassigns terms, sends each term its new channel through the command
 * service, refreshes the term cache and notifies the connection pool singleton. The streaming
 * methods keep running until the client cancels the call.
 */
using AutoMapper;
using Furion;
using Furion.DatabaseAccessor;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Database.Extensions;
using Swan.IPCAS.Server.Services;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.GroupArea;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Swan.IPACS.Server.GRPCController.Controllers
{
    /// <summary>
    /// Every call needs a bearer token, and the controller holds scoped services, so one instance
    /// should serve one call and then be disposed.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class GroupController : GroupRpc.GroupRpcBase, IDisposable
    {
        private readonly ILogger<GroupController> _logger;
        private readonly IServiceProvider serviceProvider;
        private readonly ITermService _termService;
        private readonly IMapper _mapper;
        private readonly IMemoryCache memoryCache;
        /// <summary>
        /// Scope owned by this controller; the field serviceProvider points into it, so services
        /// resolved through that field live until Dispose.
        /// </summary>
        private readonly IServiceScope scope;
        public GroupController(ILogger<GroupController> logger,IServiceProvider serviceProvider)
        {
            // The parameter hides the serviceProvider field here, so this term service, the mapper
            // and the memory cache come from the injected provider and not from the new scope.
            _termService = serviceProvider.GetRequiredService<ITermService>();
            _logger = logger;
            scope = serviceProvider.CreateScope();
            this.serviceProvider= scope.ServiceProvider;
            _mapper = serviceProvider.GetRequiredService<IMapper>();
            memoryCache = serviceProvider.GetRequiredService<IMemoryCache>();
        }

        /// <summary>
        /// 调用结束时释放本次调用的作用域
        /// </summary>
        public void Dispose()
        {
            scope.Dispose();
        }

        public override async Task<SuccessReply> SetVolume(GroupData request, ServerCallContext context)
        {

            var _cmdService = serviceProvider.GetRequiredService<ICommandMessageService>();
            var _service = serviceProvider.GetRequiredService<IGroupService>();
            // This local term service comes from the call's scope and hides the _termService field
            // for the rest of this method.
            var _termService = serviceProvider.GetRequiredService< ITermService>();
            int volume = request.Volume;
            // Only the mapped group's volume is used below; the terms take group.Volume, not the
            // local volume variable.
            var group = request.AutoMap<Group>();
            await _service.SetVolumAsync(group);
            // Terms are filtered in memory from the service's Terms collection by group id;
            // ToArray fixes the set, so the loop and the later update see the same terms.
            var terms=_termService.Terms.Where(t => t.GroupId ==request.Id).ToArray();
            foreach (var term in terms)
            {
                term.Volume = group.Volume;
                // One volume command goes out per term, awaited in turn, before the new volumes
                // are stored.
                await _cmdService.Volume(term, group.Volume);
            }
            // The new volumes are stored in one batch after every command has been sent.
            await _termService.UpdateVolume(terms.ToArray());
            return new SuccessReply
            {
                IsSuccess = true
            };
        }
        


        public override Task<GetGroupsReply> GetGroups(GetGroupsRequest request, ServerCallContext context)
        {
            return Task.FromResult(QueryGroups(request));
        }
        /// <summary>
        /// Group fields are copied by hand here, while QueryGroup uses the mapper, so a new
        /// GroupData field must be added in both places.
        /// </summary>
        public GetGroupsReply QueryGroups(GetGroupsRequest request)
        {
            List<Group> data = null;
            GetGroupsReply reply = new GetGroupsReply();
            try
            {
                var _service = serviceProvider.GetRequiredService<IGroupService>();
                data = _service.GetAll();
            }
            catch (Exception e)
            {
                // If loading fails, the client gets an empty reply with no groups rather than an
                // RPC error.
                _logger.LogError(e.Message);
                return reply;
            }


            foreach (var item in data)
            {
                GroupData groupData = new GroupData();
                groupData.Id = item.Id;
                groupData.Name = item.Name;
                groupData.Channel = item.Channel;
                groupData.Port= item.Port;
                List<TermInfo> termInfos = new List<TermInfo>();
                foreach (var tem in item.Terms)
                {
                    var result= tem.AutoMap<TermInfo>();
                    termInfos.Add(result);
                }
                groupData.TermInfos.AddRange(termInfos);
                reply.Groups.Add(groupData);
            }
            return reply;
        }

        public override Task<GetGroupReply> GetGroupData(GetGroupRequest request, ServerCallContext context)
        {
            return Task.FromResult(QueryGroup(request));
        }

        /// <summary>
        /// Looks up one group by id; an unknown id and any mapping failure both produce a reply
        /// whose Group is left unset.
        /// </summary>
        public GetGroupReply QueryGroup(GetGroupRequest request)
        {
            GetGroupReply reply = new GetGroupReply();

            try
            {
                var _service = serviceProvider.GetRequiredService<IGroupService>();
                Group data = _service.GetById(request.Id);
                if (data == null)
                {
                    // Sends a missing group into the catch block, which logs it and returns the
                    // empty reply.
                    throw new Exception();
                }
                var groupData = _mapper.Map<GroupData>(data);
                List<TermInfo> termInfos = new List<TermInfo>();
                foreach (var t in data.Terms)
                {
                    var termInfo = _mapper.Map<Term,TermInfo>(t);
                    termInfos.Add(termInfo);
                }
                groupData.TermInfos.AddRange(termInfos);
                reply.Group = groupData;
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                return reply;
            }


            return reply;
        }
        /// <summary>
        /// The new group's id is written back into the request object so that ChangeTerm moves the
        /// listed terms into the group that was just saved.
        /// </summary>
        public override async Task<SaveGroupReply> SaveGroupData(GroupData groupData, ServerCallContext context)
        {
            SaveGroupReply saveGroupReply = new SaveGroupReply();
            try
            {
                
                var group = _mapper.Map<GroupData, Group>(groupData);

                // Each group's port is derived from its channel: channel 5 gives port 30005, and
                // UpdateGroupData applies the same rule.
                group.Port = group.Channel + 30000;
                var _service = serviceProvider.GetRequiredService<IGroupService>();
                var savedGroup = await _service.InsertAsync(group);
                if (savedGroup == null) throw new ArgumentNullException("Group");
                groupData.Id = savedGroup.Id;
                await ChangeTerm(groupData);
                saveGroupReply.IsSuccess = true;
                // Runs only after the insert and the term changes have succeeded; any exception
                // before it skips the call and the reply reports failure.
                ConnectionPool.GetInstance().DeleteDb();
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                saveGroupReply.IsSuccess = false;
            }

            return saveGroupReply;
        }
        /// <summary>
        /// Makes the term list in the request the group's membership. Terms that leave the group
        /// lose their group id and are sent channel 0; listed terms get the group id and the
        /// group's channel. Changes are saved, the term cache is reloaded and the connection pool
        /// is told to update.
        /// </summary>
        private async Task ChangeTerm(GroupData group)
        {
            if (group.TermInfos != null)
            {
                IRepository<Term> tRepository = serviceProvider.GetRepository<Term>();
                var groupid = group.Id;
                // Terms that belong to the group before the change.
                List<Term> termsOld = tRepository.Where(t => t.GroupId == groupid).ToList();
                // Terms the request wants in the group, loaded by id; ids that match no term are
                // ignored.
                List<Term> termsNew = tRepository.Where(t => group.TermInfos.Select(i => i.Id).Contains(t.Id)).ToList();

                // Terms in the group that are not in the request's list; with an empty list every
                // current member ends up here.
                var diffOld = termsOld.Except(termsNew);
                var _cmdService = serviceProvider.GetRequiredService<ICommandMessageService>();
                if (diffOld.Count() > 0)
                {
                    foreach (var item in diffOld)
                    {
                        // Detached terms are left with no group; the database save follows only
                        // after both command batches have been sent.
                        item.GroupId = null;
                    }
                    await _cmdService.ChannelRange(diffOld.ToList(), 0);
                }
                if (termsNew.Count() > 0)
                {
                    foreach (var item in termsNew)
                    {
                        item.GroupId = group.Id;
                    }
                    // Terms that were already members are sent the channel again as well.
                    await _cmdService.ChannelRange(termsNew.ToList(), group.Channel);
                }
                // One save covers both the detached and the newly assigned terms.
                await tRepository.SaveNowAsync();
                var termService = serviceProvider.GetRequiredService<ITermService>();
                // Passing true reloads the term cache, so GetAllTerms, which reads the cache with
                // false, sees the new membership.
                termService.QueryCache(true);
                ConnectionPool.GetInstance().UpdateAll();
            }
        }

        

        /// <summary>
        /// Updates a group's fields and membership, then resets every intercom that targets this
        /// group so that intercoms pick up the change.
        /// </summary>
        public override async Task<SuccessReply> UpdateGroupData(GroupData groupData, ServerCallContext context)
        {
            try
            {
                var intercomService = App.GetRequiredService<IRepository<Intercom>>();
                // The query is only built here; it runs when the loop below enumerates it, after
                // the group has been updated.
                var intercoms = intercomService.Where(i => i.IsTerm == false && i.TargetId == groupData.Id);

                var group = _mapper.Map<GroupData, Group>(groupData);

                group.Port = group.Channel + 30000;
                var _service = serviceProvider.GetRequiredService<IGroupService>();
                await _service.UpdateAsync(group);
                await ChangeTerm(groupData);
                foreach (var item in intercoms)
                {
                    // Reset is keyed by each intercom's EncodeTermId and goes through the term
                    // service resolved in the constructor.
                    await _termService.RestIntercomBySourceId(item.EncodeTermId);
                }
                ConnectionPool.GetInstance().DeleteDb();

            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                return new SuccessReply
                {
                    IsSuccess = false
                };
            }
            return new SuccessReply
            {
                IsSuccess = true
            };
        }

        /// <summary>
        /// Deletes a group, frees its terms, sends them channel 0, notifies the connection pool and
        /// then resets the intercoms that targeted the group.
        /// </summary>
        public override async Task<SuccessReply> DelGroupData(GroupData groupData, ServerCallContext context)
        {
            try
            {
                var intercomService = App.GetRequiredService<IRepository<Intercom>>();
                var intercoms = intercomService.Where(i => i.IsTerm == false && i.TargetId == groupData.Id);
                var _cmdService = serviceProvider.GetRequiredService<ICommandMessageService>();

                var _service = serviceProvider.GetRequiredService<IGroupService>();
                // The group is deleted from a stub that carries only its id.
                var group = new Group();
                group.Id = groupData.Id;
                var terms = _termService.GetByGroupId(group.Id);
                foreach (var term in terms)
                {
                    term.GroupId = null;
                    // Clearing both the foreign key and the navigation property stops the terms
                    // from pointing at the deleted group when they are saved.
                    term.Group = null!;
                }
                // The group is deleted before the freed terms are saved.
                await _service.DeleteAsync(group);
                await _termService.SaveChangesAsync(terms.ToArray());
                // Channel 0 is the value terms receive here and in ChangeTerm when they leave a
                // group.
                await _cmdService.ChannelRange(terms, 0);
                ConnectionPool.GetInstance().DeleteDb();
                foreach (var item in intercoms)
                {
                    await _termService.RestIntercomBySourceId(item.EncodeTermId);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                return new SuccessReply
                {
                    IsSuccess = false
                };
            }
            return new SuccessReply
            {
                IsSuccess = true
            };
        }
        /// <summary>
        /// 获取更新状态（流）
        /// </summary>
        public override async Task UpdateStatusStream(GetRequest request, IServerStreamWriter<UpdateStatusReply> responseStream, ServerCallContext context)
        {
            // Online status events are batched and sent about once a second, while every other
            // update type is written as soon as it arrives.
            var cancellationToken = context.CancellationToken;
            List<int> onlineTerms = new List<int>();
            // 同一流上的写入逐个进行
            var writeLock = new SemaphoreSlim(1, 1);
            // Every write goes through this helper, so the event handler and the loop below never
            // write to the stream at the same time.
            async Task Write(UpdateStatusReply reply)
            {
                await writeLock.WaitAsync();
                try
                {
                    await responseStream.WriteAsync(reply);
                }
                finally
                {
                    writeLock.Release();
                }
            }
            // Runs on whichever thread raises DataUpdateDelegate.UpdateStatus; it only buffers
            // online ids and never writes them itself.
            Action<ReplyType, IMessage> handler = (type, message) =>
            {
                if (type == ReplyType.OnlineStatus)
                {
                    if (message is TermInfo termInfo)
                    {
                        lock (onlineTerms)
                        {
                            // Three online events within one second add three ids here, and the
                            // loop later sends them together in one reply.
                            onlineTerms.Add(termInfo.Id);
                        }
                    }
                }
                else
                {
                    UpdateStatusReply reply = new UpdateStatusReply
                    {
                        Type = type,
                        UpdateItem = Google.Protobuf.WellKnownTypes.Any.Pack(message),
                    };
                    // Not awaited, so the event source does not wait for the network; write
                    // failures in this path are not caught.
                    _ = Write(reply);
                }
            };
            DataUpdateDelegate.UpdateStatus += handler;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // With nothing buffered the loop waits 1 ms and checks again, so a new id is
                    // picked up almost at once.
                    if (onlineTerms.Count == 0)
                    {
                        await Task.Delay(1);
                        continue;
                    }
                    UpdateStatusReply reply = new UpdateStatusReply
                    {
                        Type = ReplyType.OnlineStatus,
                    };
                    // Copying and clearing under the same lock as the handler makes sure no id is
                    // lost or sent twice.
                    lock (onlineTerms)
                    {
                        reply.UpdateId.AddRange(onlineTerms);
                        onlineTerms.Clear();
                    }
                    await Write(reply);
                    // Holds the loop for a second, which gathers the ids that arrive meanwhile
                    // into the next batch.
                    await Task.Delay(1000);
                }
                catch (Exception e)
                {
                    _logger.LogError(e.Message);
                }
            }
            // Unsubscribes once the client cancels, so the static event no longer refers to this
            // stream.
            DataUpdateDelegate.UpdateStatus -= handler;
        }
        /// <summary>
        /// Sends a full snapshot of groups and terms right away and then every five seconds until
        /// the client cancels.
        /// </summary>
        public override async Task GetAllGroupAndTermStream(GetRequest request, IServerStreamWriter<GetGroupsAndTermsReply> responseStream, ServerCallContext context)
        {

            var cancellationToken = context.CancellationToken;
            while (!cancellationToken.IsCancellationRequested)
            {
                await responseStream.WriteAsync(ReadAllGroupAndTerm());
                // Waits five seconds between snapshots.
                Task.Delay(5000).Wait();
            }
        }

        /// <summary>
        /// Builds one snapshot; GetAllGroupAndTerm and the stream both use it.
        /// </summary>
        private GetGroupsAndTermsReply ReadAllGroupAndTerm()
        {
            GetGroupsAndTermsReply reply = new GetGroupsAndTermsReply();
            reply.Groups.AddRange(GetAllGroups());
            reply.Terms.AddRange(GetAllTerms());
            return reply;
        }

        /// <summary>
        /// Reads terms from the term service's cache without forcing a reload and leaves out terms
        /// whose IdAddress is 0.
        /// </summary>
        private List<TermInfo> GetAllTerms()
        {
            var _termService = serviceProvider.GetRequiredService<ITermService>();
            var terms = _termService.QueryCache(false).Where(t => t.IdAddress != 0);
            List<TermInfo> termDatas = new List<TermInfo>();
            foreach (var item in terms)
            {
                termDatas.Add(item.AutoMap<TermInfo>());
            }
            return termDatas;
        }

        /// <summary>
        /// Loads every group and maps its terms into the group's TermInfos.
        /// </summary>
        private List<GroupData> GetAllGroups()
        {
            var _service = serviceProvider.GetRequiredService< IGroupService>();
            var groups=_service.GetAll();
            List<GroupData> groupDatas = new List<GroupData>();
            foreach (var group in groups)
            {
                var groupData = _mapper.Map<GroupData>(group);
                List<TermInfo> termInfos=new List<TermInfo>();
                foreach(var termGroup in group.Terms)
                {
                    // A term that fails to map is quietly left out of its group's list while the
                    // other terms are still added.
                    try
                    {
                        var termInfo = _mapper.Map<TermInfo>(termGroup);
                        groupData.TermInfos.Add(termInfo);
                    }
                    catch 
                    {

                    }
                }
                groupDatas.Add(groupData);
            }
            return groupDatas;
        }

        /// <summary>
        /// Returns one snapshot with the same content as each message of GetAllGroupAndTermStream.
        /// </summary>
        public override Task<GetGroupsAndTermsReply> GetAllGroupAndTerm(GetRequest request, ServerCallContext context)
        {
            return Task.FromResult(ReadAllGroupAndTerm());
        }
    }
}
