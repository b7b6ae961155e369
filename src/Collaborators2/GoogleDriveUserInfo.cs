/*
 * Holds a collaborator's id, name, email and role, which only subclasses can set.
 */
namespace Collaborators2
{
    public class Collaborator
    {
        public string Id { get; protected set; }
        public string Name { get; protected set; }
        public string Email { get; protected set; }
        public string Role { get; protected set; }
    }
}
