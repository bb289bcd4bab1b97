/*
 * Serves the user and account gRPC API: login with token issue, admin credential checks, password
 * changes, terminal assignment, and deleting, adding and listing users. Each RPC delegates storage
 * and token work to IUserService and returns a success flag or a reply object to the client.
 * Passwords are checked against stored values with UserService.VerifyPassword and hashed with
 * UserService.HashPassword. Password fields are blanked on every UserProp sent back to the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Service;
using Swan.IPCAS.Server.Database.Entitys.Account;
using Swan.IPCAS.Server.Services.Account;
using Swan.IPCAS.Server.Services.Account.Impl;
using Swan.IPCAS.Server.Services.AutoMapper;

namespace Swan.IPACS.Server.GRPCController.Controllers;

/// <summary>
/// Every RPC here needs a Bearer-authenticated caller, except those marked AllowAnonymous, which in
/// this class is only Login.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
public class UserController : UserRpc.UserRpcBase
{
    private readonly Microsoft.Extensions.Logging.ILogger<UserController> _logger;
    private readonly AutoMapper.IMapper _mapper;
    private readonly IDongleService dongleService;

    public UserController(Microsoft.Extensions.Logging.ILogger<UserController> logger, 
        IUserService service, 
        IDongleService dongleService,
        AutoMapper.IMapper mapper)
    {
        _service = service;
        this.dongleService = dongleService;
        _mapper = mapper;
        _logger = logger;
    }

    private IUserService _service { get; set; }

    /// <summary>
    /// Login has to be open to anonymous callers, because this is how a caller first gets its
    /// Bearer token.
    /// </summary>
    [AllowAnonymous]
    public override async Task<LoginReply> Login(LoginRequest request, ServerCallContext context)
    {

        // The User carries the plaintext password as sent, and LoginAsync does the checking; its
        // result is either null or a token result with a success flag.
        var loginDto = new User
        {
            Account = request.UserName,
            Password = request.Password,
        };
        var loginToken = await _service.LoginAsync(loginDto);
        _logger.LogDebug("用户登陆");
        // A null result and a result with IsSuccess false both fall through to the same failure
        // reply.
        if (loginToken is not null && loginToken.IsSuccess)
        {
            var user = loginToken.User;

            var userProp = 
                user.AutoMap<UserProp>();
            // The stored password value is cleared so that it is never returned to the client.
            userProp.Password = "";


            var res = new LoginReply
            {
                Expiration = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(loginToken.Expiration),
                Token = loginToken.Token,
                IsSuccess = loginToken.IsSuccess,
                IsTestMode = loginToken.IsTest,
                User =userProp
            };
            return res;
        }

        // On failure the Token field carries the marker text "loginError" instead of a real token,
        // and all other fields keep their defaults.
        return new LoginReply
        {
            IsSuccess = false,
            Token = "loginError"
        };
    }

    /// <summary>
    /// Returns success when at least one admin's account matches AdminName and the stored password
    /// verifies against AdminPass; otherwise it returns false.
    /// </summary>
    public override Task<IsSuccessReply> AdminCheck(CheckRequest request, ServerCallContext context)
    {
        var admins = _service.GetAdmins();
        var success = false;
        if (admins.Any(u=>u.Account == request.AdminName && UserService.VerifyPassword(request.AdminPass, u.Password)))
        {
            success = true;
        }

        return Task.FromResult(new IsSuccessReply()
        {
            IsSuccess = success
        });
    }

    public override async Task<IsSuccessReply> EditPass(EditPassRequest request, ServerCallContext context)
    {
        // All users are loaded and the target is found in memory by id; an unknown id returns
        // failure without changing anything.
        var users = await _service.GetAllAsync();
        var update = users.FirstOrDefault(u => u.Id == request.User.Id);

        if (update is null)
        {
            return new IsSuccessReply
            {
                IsSuccess = false
            };
        }

        var newPass = UserService.HashPassword(request.NewPass);
        // Non-admin requests must supply the user's current password in OldPass. Admin requests
        // ignore OldPass and instead need valid admin credentials.
        if (!request.IsAdmin)
        {
            // 非 管理员 修改密码
            if (UserService.VerifyPassword(request.OldPass, update.Password))
            {
                update.Password = newPass;
                await _service.UpdateAsync(update);
                return new IsSuccessReply
                {
                    IsSuccess = true
                };
            }
            else
            {
                return new IsSuccessReply
                {
                    IsSuccess = false
                };
            }
        }
        else
        {
            var admins = _service.GetAdmins();
            var admin = admins.FirstOrDefault(u =>
                u.Account == request.AdminName && UserService.VerifyPassword(request.AdminPass, u.Password));
            if (admin is null) return new IsSuccessReply { IsSuccess = false };
            update.Password = newPass;
            await _service.UpdateAsync(update);
            return new IsSuccessReply
            {
                IsSuccess = true
            };
        }
    }

    /// <summary>
    /// Passes the requested terminal ids and the user id to UpdateTermsAsync, and the reply reports
    /// its boolean result unchanged.
    /// </summary>
    public override async Task<IsSuccessReply> TermConfig(TermConifgRequset request, ServerCallContext context)
    {
        var termIds = request.Terms.ToList();

        var res = await _service.UpdateTermsAsync(request.User.Id, termIds);

        return new IsSuccessReply
        {
            IsSuccess = res
        };
    }

    public override async Task<IsSuccessReply> DeleteUsers(DeleteUsersRequest request, ServerCallContext context)
    {
        var result = false;
        try
        {
            var username = request.AdminName;
            var admins = _service.GetAdmins();


            if (!admins.Any(u => u.Account == request.AdminName && UserService.VerifyPassword(request.AdminPass, u.Password)))
            {
                // The catch below turns this exception, and any failure during deletion, into
                // IsSuccess false.
                throw new Exception("管理员账号或密码错误。");
            }

            // When Users is null nothing is deleted and result stays false.
            if (request.Users is not null)
            {
                var userList = new List<User>();
                foreach (var userProp in request.Users)
                {
                    // Entries whose id matches an admin are skipped without an error. A request
                    // listing only admins therefore still calls DeleteUsersAsync with an empty
                    // list and reports success.
                    if (admins.Any(a => a.Id == userProp.Id))
                    {
                        // 不能删除管理员
                        continue;
                    }
                    // Only Id, Password and Account (taken from Name) are copied from the request
                    // into the User passed for deletion.
                    var user = new User
                    {
                        Id = userProp.Id,
                        Password = userProp.Password,
                        Account = userProp.Name,
                    };
                    userList.Add(user);
                }

                await _service.DeleteUsersAsync(userList);
                result = true;
            }
        }
        catch (Exception)
        {
            result = false;
        }

        return new IsSuccessReply
        {
            IsSuccess = result
        };
    }

    /// <summary>
    /// The checks run in order: duplicate name, then the user limit, then the insert. The first
    /// check that fails sets the error code returned.
    /// </summary>
    public override async Task<AddUserReply> AddUser(AddUserRequest request, ServerCallContext context)
    {
        var reply = new AddUserReply();
        var user = request.User.AutoMap<User>();
        if (_service.SameUserName(user.Account))
        {
            reply.IsSuccess = false;
            reply.Error = AddUserReply.Types.UserError.SameName;
            return reply;
        }

        // The user limit is not enforced while a debugger is attached to the server process.
        if (_service.IsMaxUser() && !System.Diagnostics.Debugger.IsAttached)
        {
            reply.IsSuccess = false;
            reply.Error = AddUserReply.Types.UserError.Max;
            return reply;
        }


        var result = await _service.InsertAsync(user);

        // A null result from InsertAsync means the insert failed, and the reply reports
        // OtherError.
        if (result is not null)
        {
            reply.IsSuccess = true;
            reply.Error = AddUserReply.Types.UserError.Success;
            return reply;
        }

        reply.IsSuccess = false;
        reply.Error = AddUserReply.Types.UserError.OtherError;
        return reply;
    }

    /// <summary>
    /// Returns every user with the password cleared; the fields of GetRequest are not read.
    /// </summary>
    public override async Task<AllUserReply> AllUser(GetRequest request, ServerCallContext context)
    {
        var users = await _service.GetAllAsync();
        var res = new AllUserReply();
        foreach (var item in users)
        {
            var user = item.AutoMap<UserProp>();
            user.Password = "";
            res.Users.Add(user);
        }

        return res;
    }
}
