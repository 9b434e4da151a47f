namespace DataEditor
{
    /// <summary>
    /// One entry of ProjectObject.m_referencedProjects: the path of a sub-project.
    /// </summary>
    public class ProjectReference
    {
        public string m_resourcename;
    }
}
