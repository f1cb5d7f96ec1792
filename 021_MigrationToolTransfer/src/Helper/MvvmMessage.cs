/*
 * Records one messenger registration (recipient, token, handler) so it can be undone later.
 */
using System;

namespace MigrationTool.Transfer.Helper
{
    class MvvmMessage<TMessage>
    {
        public object Recipient { get; set; }
        public object Token { get; set; }
        public Action<TMessage> Action { get; set; }
    }
}
