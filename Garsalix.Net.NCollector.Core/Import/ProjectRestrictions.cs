namespace Garsalix.Net.NCollector.Core.Import
{
    /// <summary>
    /// Declaration order fixes the numeric values, from DomainOnly as 0 to Unrestricted as 3, so
    /// reordering changes the meaning of any value stored as a number.
    /// </summary>
    public enum ProjectRestrictions
    {
        /// <summary>
        /// Will limit harvest to the current domain only. 
        /// <example>
        /// <para>http://my.domain/</para>
        /// <para>http://my.domain/index.html</para>
        /// <para>http://my.domain/subfolder/index.html</para>
        /// <para>http://other.domain.org/</para>
        /// <para>http://other.domain.org/index.html</para>
        /// <para>http://my.subdomain.domain-sub.com/</para>
        /// </example>
        /// <para>Will harvest only "my.domain" links and  subdomains: http://my.domain/ , http://my.domain/index.html, http://my.domain/subfolder/index.html</para>
        /// </summary>
        DomainOnly,
        /// <summary>
        /// Will limit harvest to the current domain/subdomain only. 
        /// <example>
        /// <para>http://my.domain/</para>
        /// <para>http://my.domain/index.html</para>
        /// <para>http://my.domain/subfolder/index.html</para>
        /// <para>http://other.domain.org/</para>
        /// <para>http://other.domain.org/index.html</para>
        /// <para>http://my.subdomain.domain-sub.com/</para>
        /// </example> 
        /// <para>Will harvest only "my.domain" links: http://my.domain/ , http://my.domain/index.html, http://my.domain/subfolder/index.html</para>
        /// </summary>
        SubdomainOnly,
        /// <summary>
        /// Will limit harvest to the current root folder only. 
        /// <example>
        /// <para>http://my.domain/</para>
        /// <para>http://my.domain/index.html</para>
        /// <para>http://my.domain/subfolder/index.html</para>
        /// <para>http://other.domain.org/</para>
        /// <para>http://other.domain.org/index.html</para>
        /// <para>http://my.subdomain.domain-sub.com/</para>
        /// </example> 
        /// <para> Will harvest only the domain pages that are in the root folder: http://my.domain/ , http://my.domain/index.html .
        /// This will include CSS background images and JavaScript links, however. We are out of luck then - they will just have
        /// to be outside our root folder.</para>
        /// </summary>
        FolderOnly,
        /// <summary>
        /// All directories are traversed from the root folder and below.
        /// <example>
        /// <para>http://my.domain/</para>
        /// <para>http://my.domain/index.html</para>
        /// <para>http://subfolder/index.html</para>
        /// <para>http://other.domain.org/</para>
        /// <para>http://other.domain.org/index.html</para>
        /// <para>http://my.subdomain.domain-sub.com/</para>
        /// </example> 
        /// <para> Will harvest all the "my.domain" pages: http://my.domain/ , http://my.domain/index.html and http://subfolder/index.html </para>
        /// </summary>
        Unrestricted
    }
}
