namespace Obrotro.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// A computer is a leaf. It can be tested for membership in a container, but it never holds
    /// members itself, so every HasMember overload here returns false.
    /// </summary>
    public sealed class ActiveDirectoryComputer : ActiveDirectoryLeaf
    {
        internal ActiveDirectoryComputer(string id,
                                         string cn,
                                         ActiveDirectoryObjectFactory factory)
            : base(id,
                   cn,
                   factory)
        {
        }

        /// <summary>
        /// Always return false for Computer type object.
        /// </summary>
        /// <param name="user"> He who is supposed to be a member. </param>
        /// <returns> Always false for Computer type object. </returns>
        internal override bool HasMember(ActiveDirectoryUser user,
                                         DirectoryServiceLevel level)
        {
            return false;
        }

        /// <summary>
        /// Always return false for Computer type object.
        /// </summary>
        /// <param name="computer"> He who is supposed to be a member. </param>
        /// <returns> Always false for Computer type object. </returns>
        internal override bool HasMember(ActiveDirectoryComputer computer,
                                         DirectoryServiceLevel level)
        {
            return false;
        }

        /// <summary>
        /// Always return false for Computer type object.
        /// </summary>
        /// <param name="group"> He who is supposed to be a member. </param>
        /// <returns> Always false for Computer type object. </returns>
        internal override bool HasMember(ActiveDirectoryGroup group,
                                         DirectoryServiceLevel level)
        {
            return false;
        }

        /// <summary>
        /// Always return false for Computer type object.
        /// </summary>
        /// <param name="ou"> He who is supposed to be a member. </param>
        /// <returns> Always false for Computer type object. </returns>
        internal override bool HasMember(ActiveDirectoryOu ou,
                                         DirectoryServiceLevel level)
        {
            return false;
        }

        /// <summary>
        /// This is double dispatch. Passing this as an ActiveDirectoryComputer makes the
        /// container's HasMember(ActiveDirectoryComputer, ...) overload decide, so the answer comes
        /// from the container's type rather than from this class.
        /// </summary>
        protected override bool IsMemberOfInternal(ActiveDirectoryObject obj,
                                                   DirectoryServiceLevel level)
        {
            return obj.HasMember(this,
                                 level);
        }
    }
}
