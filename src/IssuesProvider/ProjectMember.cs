namespace IssuesProvider
{
    /// <summary>
    /// ISR child @class of Instance @class for project member entity.
    /// </summary>
    /// <seealso cref="IssuesProvider.Instance" />
    public class ProjectMember : Instance
    {
        /// <summary>
        /// The _instance
        /// </summary>
        private Instance _instance;

        /// <summary>
        /// Initialises a new instance of the <see cref="ProjectMember"/> class.
        /// </summary>
        /// <param name="instance">The _instance.</param>
        public ProjectMember(Instance instance)
        {
            _instance = instance;
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return _instance.properties["Name"] as string; }
        }

        /// <summary>
        /// Gets the email.
        /// </summary>
        /// <value>The email.</value>
        public string Email
        {
            get { return _instance.properties["Email"] as string; }
        }

        /// <summary>
        /// Gets the user identifier.
        /// </summary>
        /// <value>The user identifier.</value>
        public string UserId
        {
            get { return _instance.properties["UserId"] as string; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is role.
        /// </summary>
        /// <value><c>true</c> if this instance is role; otherwise, <c>false</c>.</value>
        public bool IsRole
        {
            get { return (bool)_instance.properties["IsRole"]; }
        }
    }
}
