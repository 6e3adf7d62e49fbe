/*
 * Base for stored graph nodes. A subclass supplies its serialized control block, and
 * ComputeObjectId builds that block, records its length and sets the object ID to the hex hash of
 * those bytes, in that order.
 */
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.ObjectStore.Models
{
    public abstract class GraphNode
    {
        #region properties

        public string ObjectId { get; protected set; }

        public byte[] ControlBlock { get; protected set; }

        protected int ControlBlockLength { get; set; }

        #endregion properties

        #region methods

        protected abstract byte[] CreateControlBlock();

        protected virtual void ComputeObjectId()
        {
            this.ControlBlock = CreateControlBlock();
            this.ControlBlockLength = this.ControlBlock.Length;
            this.ObjectId = CryptoUtil.ComputeHashAsHexString(ControlBlock);
        }

        #endregion methods
    }
}
