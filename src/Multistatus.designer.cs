using System.Xml.Serialization;

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "DAV:")]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "DAV:", IsNullable = false)]
public class multistatus
{

	private multistatusResponse[] itemsField;

	/// <remarks/>
	[System.Xml.Serialization.XmlElementAttribute("response")]
	public multistatusResponse[] Items
	{
		get
		{
			return this.itemsField;
		}
		set
		{
			this.itemsField = value;
		}
	}
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "DAV:")]
public class multistatusResponse
{

	private string hrefField;

	private multistatusResponsePropstat[] propstatField;

	/// <remarks/>
	public string href
	{
		get
		{
			return this.hrefField;
		}
		set
		{
			this.hrefField = value;
		}
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlElementAttribute("propstat")]
	public multistatusResponsePropstat[] propstat
	{
		get
		{
			return this.propstatField;
		}
		set
		{
			this.propstatField = value;
		}
	}
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "DAV:")]
public class multistatusResponsePropstat
{

	private string statusField;

	private multistatusResponsePropstatProp[] propField;

	/// <remarks/>
	public string status
	{
		get
		{
			return this.statusField;
		}
		set
		{
			this.statusField = value;
		}
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlElementAttribute("prop")]
	public multistatusResponsePropstatProp[] prop
	{
		get
		{
			return this.propField;
		}
		set
		{
			this.propField = value;
		}
	}
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "DAV:")]
public class multistatusResponsePropstatProp
{

	private string getlastmodifiedField;

	private string getcontentlengthField;

	private string getetagField;

	private string displaynameField;

    private multistatusResponsePropstatPropExtendedprops[] extendedpropsField;
	
    private multistatusResponsePropstatPropResourcetype[] resourcetypeField;

	/// <remarks/>
	public string getlastmodified
	{
		get
		{
			return this.getlastmodifiedField;
		}
		set
		{
			this.getlastmodifiedField = value;
		}
	}

    /// <remarks/>
	public string getcontentlength
	{
		get
		{
			return this.getcontentlengthField;
		}
		set
		{
			this.getcontentlengthField = value;
		}
	}

    /// <remarks/>
	public string getetag
	{
		get
		{
			return this.getetagField;
		}
		set
		{
			this.getetagField = value;
		}
	}

	/// <remarks/>
	public string displayname
	{
		get
		{
			return this.displaynameField;
		}
		set
		{
			this.displaynameField = value;
		}
	}

	// paranoid support
	/// <remarks/>
	[System.Xml.Serialization.XmlElementAttribute("extended-props")]
	public multistatusResponsePropstatPropExtendedprops[] extendedprops
	{
		get
		{
			return this.extendedpropsField;
		}
		set
		{
			this.extendedpropsField = value;
		}
	}
	// paranoid support ends

    /// <remarks/>
	[System.Xml.Serialization.XmlElementAttribute("resourcetype")]
	public multistatusResponsePropstatPropResourcetype[] resourcetype
	{
		get
		{
			return this.resourcetypeField;
		}
		set
		{
			this.resourcetypeField = value;
		}
	}
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "DAV:")]
public class multistatusResponsePropstatPropExtendedprops
{

    private string pgpEncryptionModeField;

    private string pgpEncryptionRecipientEmailField;

    private string guidField;

    private string initializationVector;

    private string paranoidKey;

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string PgpEncryptionMode
    {
        get
        {
            return this.pgpEncryptionModeField;
        }
        set
        {
            this.pgpEncryptionModeField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string PgpEncryptionRecipientEmail
    {
        get
        {
            return this.pgpEncryptionRecipientEmailField;
        }
        set
        {
            this.pgpEncryptionRecipientEmailField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string GUID
    {
        get
        {
            return this.guidField;
        }
        set
        {
            this.guidField = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string InitializationVector
    {
        get
        {
            return this.initializationVector;
        }
        set
        {
            this.initializationVector = value;
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
    public string ParanoidKey
    {
        get
        {
            return this.paranoidKey;
        }
        set
        {
            this.paranoidKey = value;
        }
    }
}

/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.18020")]
[System.SerializableAttribute()]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "DAV:")]
public class multistatusResponsePropstatPropResourcetype
{

	private string collectionField;

	/// <remarks/>
	public string collection
	{
		get
		{
			return this.collectionField;
		}
		set
		{
			this.collectionField = value;
		}
	}
}
