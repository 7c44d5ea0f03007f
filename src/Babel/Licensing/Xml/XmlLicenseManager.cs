/*
 * Validates signed XML license text and returns the first license in it that passes validation.
 * Validate loads the text into a SignedLicenseDocument through a per-call ManagerLicenseFactory
 * bound to this manager and the optional type and instance, verifies the signature, then checks
 * each filtered license against the current context. The nested factory resolves restrictions and
 * signature providers by name, first through LicenseFactory and then by raising the matching event
 * so handlers can supply custom objects. CurrentContext falls back to the ambient LicenseServices
 * context when none has been set.
 */
using Babel.Licensing;
using System;
using System.Collections.Generic;

namespace Babel.Licensing
{
    public class XmlLicenseManager : ICreateCustomRestriction, ICreateCustomSignatureProvider
    {
        ILicenseFactory licenseFactory;
        ISignatureProvider signatureProvider;
        ILicenseContext licenseContext;

        #region Events

        public event EventHandler<CreateCustomRestrictionEventArgs> CreateCustomRestriction;

        protected virtual void OnCreateCustomRestriction(CreateCustomRestrictionEventArgs ea)
        {
            // The handler is copied to a local before the null check, so a handler removed on
            // another thread between the check and the call cannot cause a null invocation.
            EventHandler<CreateCustomRestrictionEventArgs> h = CreateCustomRestriction;
            if (h != null) h(this, ea);
        }

        /// <summary>
        /// The nested factory calls this when LicenseFactory yields no restriction for a name.
        /// </summary>
        internal void RaiseCreateCustomRestriction(CreateCustomRestrictionEventArgs e) => OnCreateCustomRestriction(e);

        public event EventHandler<CreateCustomSignatureProviderEventArgs> CreateCustomSignatureProvider;

        protected virtual void OnCreateCustomSignatureProvider(CreateCustomSignatureProviderEventArgs ea)
        {
            EventHandler<CreateCustomSignatureProviderEventArgs> h = CreateCustomSignatureProvider;
            if (h != null) h(this, ea);
        }

        internal void RaiseCreateCustomSignatureProvider(CreateCustomSignatureProviderEventArgs e) => OnCreateCustomSignatureProvider(e);

        #endregion

        /// <summary>
        /// When this is null, the nested factory goes straight to the CreateCustom events for every
        /// name it must resolve.
        /// </summary>
        public ILicenseFactory LicenseFactory
        {
            get { return licenseFactory; }
            set { licenseFactory = value; }
        }

        /// <summary>
        /// When this is null, Validate asks ValidationReporter for a trusted provider based on what
        /// the loaded document names.
        /// </summary>
        public ISignatureProvider SignatureProvider
        {
            get { return signatureProvider; }
            set { signatureProvider = value; }
        }

        public ILicenseContext CurrentContext
        {
            get
            {
                // The context is read lazily and cached, so assigning null makes the next read
                // fetch LicenseServices.Current again.
                if (licenseContext == null)
                    licenseContext = LicenseServices.Current.LicenseContext;

                return licenseContext;
            }
            set { licenseContext = value; }
        }

        public bool IsValid(string xml, Type type = null, object instance = null)
        {
            try
            {
                // Any exception, including the ArgumentNullException for null xml, is turned into
                // false.
                return Validate(xml, type, instance) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Validates the specified XML license data.
        /// 
        /// The license signature is always verified.
        /// </summary>
        public XmlLicense Validate(string xml, Type type = null, object instance = null)
        {
            if (xml == null)
                throw new ArgumentNullException("xml");

            // A new factory is built on each call so that restrictions created while loading can
            // use this call's type and instance.
            SignedLicenseDocument document = new SignedLicenseDocument(new ManagerLicenseFactory(this, type, instance));

            ISignatureProvider sp = SignatureProvider;

            document.Load(xml);

            // A document without a signature is rejected before any provider lookup.
            if (document.SignatureValue == null)
                throw LicenseErrors.NoSignature.ToException(null);

            if (sp == null)
                sp = ValidationReporter.GetTrustedSignatureProvider(document.SignatureProvider, type);

            if (sp == null)
                throw LicenseErrors.NoSignature.ToException(null);

            #region Verify signature
            {
                ValidationReporter.CheckSignatureProvider(sp, type);

                // XmlDigitalSignature providers are also given the full XML before verification.
                XmlDigitalSignature xmlSigner = sp as XmlDigitalSignature;
                if (xmlSigner != null)
                    xmlSigner.LoadXml(xml);

                // The signature is checked against the canonicalized bytes of the whole text, not
                // against the raw string.
                byte[] buf = new XmlCanonicalizer().Canonicalize(xml);

                if (!sp.VerifyData(buf, document.SignatureValue))
                    throw LicenseErrors.InvalidSignature.ToException(null);
            }
            #endregion

            // Check the licenses
            ILicenseContext context = CurrentContext;

            var faults = new List<LicenseFault>();

            // The first license that validates is returned at once, and later licenses are not
            // checked.
            foreach (XmlLicense license in LicenseFilterEnumerable.Filter(document.LicenseList, type))
            {
                LicenseFault fault = ValidationReporter.ValidateLicense(license, context, type, instance);
                if (fault.IsValid())
                    return license;

                faults.Add(fault);
            }

            // One fault is rethrown as its own exception, and several are combined into one
            // exception. If the filter yielded no licenses, the result is AssemblyNotLicensed.
            if (faults.Count == 1)
                throw faults[0].ToException(null);

            if (faults.Count > 1)
                throw ValidationReporter.CreateLicenseNotValidException(faults);

            throw LicenseErrors.AssemblyNotLicensed.ToException(null);
        }

        private sealed class ManagerLicenseFactory : CustomFactoryBase, IBoundFactory, ILicenseFactory, ISignatureProviderFactory, IRestrictionFactory
        {
            XmlLicenseManager manager;
            Type boundType;
            object instance;

            public ManagerLicenseFactory(XmlLicenseManager manager, Type type, object instance)
            {
                if (manager == null)
                    throw new ArgumentNullException("manager");

                this.manager = manager;
                this.boundType = type;
                this.instance = instance;
            }

            public Restriction CreateRestriction(string type, string restrictionXml)
            {
                // If the name lookup yields nothing and a type is bound, the restriction is built
                // from its raw XML. Without a bound type, null is returned.
                Restriction restriction = CreateRestriction(type);

                if (restriction == null && boundType != null)
                    return RestrictionBuilder.CreateRestriction(restrictionXml, manager.CurrentContext, boundType, instance);

                return restriction;
            }

            public override Restriction CreateRestrictionByType(string name)
            {
                Restriction restriction = null;

                // The configured factory takes precedence, and the event is raised only when it is
                // absent or returns null.
                ILicenseFactory factory = manager.LicenseFactory;
                if (factory != null)
                    restriction = factory.CreateRestriction(name);

                if (restriction == null)
                {
                    CreateCustomRestrictionEventArgs args = new CreateCustomRestrictionEventArgs(name);
                    manager.RaiseCreateCustomRestriction(args);
                    // Whatever a handler leaves in args.Restriction is returned, which stays null
                    // if no handler sets it.
                    restriction = args.Restriction;
                }

                return restriction;
            }

            public override ISignatureProvider CreateSignatureProviderByType(string name)
            {
                ISignatureProvider provider = null;

                // This follows the same order as restriction lookup: the configured factory first,
                // then the CreateCustomSignatureProvider event.
                ILicenseFactory factory = manager.LicenseFactory;
                if (factory != null)
                    provider = factory.CreateSignatureProvider(name);

                if (provider == null)
                {
                    CreateCustomSignatureProviderEventArgs args = new CreateCustomSignatureProviderEventArgs(name);
                    manager.RaiseCreateCustomSignatureProvider(args);
                    provider = args.SignatureProvider;
                }

                return provider;
            }
        }
    }
}
