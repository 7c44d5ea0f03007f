/*
 * Wraps a license sequence so enumeration lazily yields only licenses that list no assemblies or
 * list an entry matching a given type's assembly identity. Filter skips wrapping when the type is
 * null, and each enumeration reruns the matching.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

internal sealed class LicenseFilterEnumerable : System.Collections.Generic.IEnumerable<Babel.Licensing.ILicense>
{
    private System.Collections.IEnumerable _enum;
    private AssemblyIdentity _type;

    public static System.Collections.Generic.IEnumerable<Babel.Licensing.ILicense> Filter(System.Collections.Generic.IEnumerable<Babel.Licensing.ILicense> e, System.Type o)
    {
        // A null type means no filtering, so the input is returned unwrapped.
        if( o == null )
            return e;
        return new LicenseFilterEnumerable( e, o );
    }

    private LicenseFilterEnumerable(System.Collections.IEnumerable e, System.Type o)
    {
        if( e == null )
            throw new System.ArgumentNullException("e");

        _enum = e;
        _type = AssemblyInfoFactory.Create(o.AssemblyQualifiedName).Identity;
    }

    public System.Collections.Generic.IEnumerator<Babel.Licensing.ILicense> GetEnumerator()
    {
        foreach( Babel.Licensing.ILicense l in _enum )
        {
            // A null or empty assembly list passes without any matching.
            if( l.Assemblies == null || l.Assemblies.Count == 0 || _Search( l ) )
                yield return l;
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return this.GetEnumerator();
    }

    private bool _Search( Babel.Licensing.ILicense l )
    {
        if( l == null )
            throw new System.ArgumentNullException("l");

        foreach( string t in l.Assemblies )
        {
            AssemblyIdentity q = AssemblyIdentity.Parse(t);

            // Names match when they are equal ignoring case, or when the entry name contains
            // wildcard characters and its pattern matches the type's name; otherwise the next
            // entry is tried.
            if( !string.Equals( _type.Name, q.Name, System.StringComparison.OrdinalIgnoreCase ) )
            {
                if( !WildcardRegex.ContainsWildcardChars( q.Name ) )
                    continue;

                if( !(new WildcardRegex( q.Name )).IsMatch( _type.Name ) )
                    continue;
            }

            // Version and token are checked only if the entry gives them; an entry requiring one
            // the type lacks is skipped.
            if( q.Version != null )
            {
                if( _type.Version == null )
                    continue;
                if( !q.Version.Equals( _type.Version, System.StringComparison.OrdinalIgnoreCase ) )
                    continue;
            }

            if( q.PublicKeyToken != null )
            {
                if( _type.PublicKeyToken == null )
                    continue;

                StrongNameKey key;
                if( !StrongNameKey.TryParse( q.PublicKeyToken, out key ) )
                    continue;

                if( !key.Matches( _type.PublicKeyToken ) )
                    continue;
            }

            // The first entry passing all checks accepts the license.
            return true;
        }

        return false;
    }
}
