/*
 * Keeps at most one Messenger registration per token. A static dictionary maps each token to the
 * last registration made through these methods, and registering again with the same token first
 * unregisters the earlier handler. The dictionary has no locking, and a null token throws from the
 * Dictionary calls.
 */
using System;
using DataMigration.Utilities;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.Generic;

namespace MigrationTool.Transfer.Helper
{
    public static class MvvmLightHelper
    {
        /// <summary>
        /// 相同的消息类型本应该是注册了就添加进去，实际上一个对象注册了几次都是重复的
        /// </summary>
        public static Dictionary<object, object> HandlerDictionary = new Dictionary<object, object>();
        public static void RegisterUniqueMessageHandler<TMessage>(
            this IMessenger mvvmMessenger, object recipient, object token, Action<TMessage> action)
        {
            if (HandlerDictionary.ContainsKey(token))
            {
                LogHelper.Logger.Debug("duplicate register message:{0}", token);
                // The cast yields null when the earlier entry used a different message type; that
                // old handler then stays registered with the messenger while its dictionary entry
                // is replaced.
                MvvmMessage<TMessage> mvMessage = HandlerDictionary[token] as MvvmMessage<TMessage>;
                if (mvMessage != null)
                    mvvmMessenger.Unregister(mvMessage.Recipient, mvMessage.Token, mvMessage.Action);
            }

            // Stored before registering, so the dictionary always names the handler that was
            // registered most recently for the token.
            HandlerDictionary[token] = new MvvmMessage<TMessage>() { Recipient = recipient, Token = token, Action = action };
            mvvmMessenger.Register(recipient, token, action);
        }

        public static void UnRegisterUniqueMessageHandler<TMessage>(
            this IMessenger mvvmMessenger, object recipient, object token, Action<TMessage> action)
        {
            // Undoes the registration stored for the token, not one built from the arguments
            // passed here.
            if (HandlerDictionary.ContainsKey(token))
            {
                MvvmMessage<TMessage> mvMessage = HandlerDictionary[token] as MvvmMessage<TMessage>;
                if (mvMessage != null)
                    mvvmMessenger.Unregister(mvMessage.Recipient, mvMessage.Token, mvMessage.Action);
                HandlerDictionary.Remove(token);
            }
            else
                LogHelper.Logger.Debug("message handler not found when ungister:{0}", token);
        }
    }
}
