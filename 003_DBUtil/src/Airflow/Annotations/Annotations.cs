namespace Airflow.Annotations
{
  using System;

  /// <summary>
  /// Indicates that the value of marked element could be <c>null</c> sometimes,
  /// so the check for <c>null</c> is necessary before its usage.
  /// </summary>
  /// <example>
  /// <code>
  /// [CanBeNull]
  /// public object Test() {
  ///   return null;
  /// }
  /// 
  /// public void UseTest() {
  ///   var p = Test();
  ///   var s = p.ToString();  // Warning: Possible 'System.NullReferenceException'
  /// }
  /// </code>
  /// </example>
  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
    AttributeTargets.Field)]
  internal sealed class CanBeNullAttribute : Attribute
  {
  }

  /// <summary>
  /// Indicates that the value of marked element could never be <c>null</c>.
  /// </summary>
  /// <example>
  /// <code>
  /// [NotNull]
  /// public object Foo() {
  ///   return null;  // Warning: Possible 'null' assignment
  /// }
  /// </code>
  /// </example>
  [AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
    AttributeTargets.Field)]
  internal sealed class NotNullAttribute : Attribute
  {
  }

  /// <summary>
  /// <para>
  /// Can be appplied to symbols of types derived from IEnumerable as well as to symbols of type
  /// System.String. Primarily needed for custom collection classes in which ReSharper
  /// is unable to an employ a collection initializer, i.e. <c>{ ... }</c>, because it's 
  /// unaware of the class' <c>Add()</c> method.
  /// </para>
  /// 
  /// <para>
  /// When use on a field, the attribute has no effect. Instead, it must be used to mark a method
  /// which serves to initialize the collection.
  /// </para>
  /// </summary>
  [AttributeUsage(AttributeTargets.All)]
  internal sealed class CollectionAccessAttribute : Attribute
  {
    /// <summary>
    /// These annotations are read only by static analysis tools and have no effect at run time.
    /// </summary>
    public CollectionAccessAttribute(CollectionAccessType collectionAccessType)
    {
      CollectionAccessType = collectionAccessType;
    }
    /// <summary>
    /// Specifies how method affects the collection.
    /// <see cref="CollectionAccessType"/>
    /// </summary>
    public CollectionAccessType CollectionAccessType { get; private set; }
  }

  /// <summary>
  /// Specifies how the collection is accessed in a method.
  /// </summary>
  [Flags]
  public enum CollectionAccessType
  {
    None = 0,
    Read = 1,
    ModifyExistingContent = 2,
    /// <summary>
    /// Includes the ModifyExistingContent bit, so the value is 6.
    /// </summary>
    UpdatedContent = ModifyExistingContent | 4
  }

  /// <summary>
  /// Indicates that the function argument should be string literal and match
  /// one of the parameters of the caller function. For example, ReSharper annotates
  /// the parameter of  <see cref="ArgumentNullException"/>.
  /// </summary>
  /// <example>
  /// <code>
  /// void Foo(string param) {
  ///   if (param == null)
  ///     throw new ArgumentNullException("par");  // Warning: Cannot resolve symbol
  /// }
  /// </code>
  /// </example>
  [AttributeUsage(AttributeTargets.Parameter)]
  internal sealed class InvokerParameterNameAttribute : Attribute
  {
  }

  /// <summary>
  /// Indicates that the method is contained in a type that implements 
  /// System.ComponentModel.INotifyPropertyChanged interface 
  /// and this method is used to notify that some property value changed.
  /// </summary>
  /// <remarks>
  /// The method should be non-static and conform to one of the supported signatures:
  /// <list>
  /// <item><c>NotifyChanged(string)</c></item>
  /// <item><c>NotifyChanged(params string[])</c></item>
  /// <item><c>NotifyChanged{T}(Expression{Func{T}})</c></item>
  /// <item><c>NotifyChanged{T,U}(Expression{Func{T,U}})</c></item>
  /// <item><c>SetProperty{T}(ref T, T, string)</c></item>
  /// </list>
  /// </remarks>
  /// <example>
  /// <code>
  /// public class Foo : INotifyPropertyChanged 
  /// {
  ///   public static void NotifyStaticPropertyChanged(string propName) { ... }
  ///   public event PropertyChangedEventHandler PropertyChanged; 
  ///   
  ///   [NotifyPropertyChangedInvocator]
  ///   protected virtual void NotifyChanged(string propertyName) { ... }
  /// 
  ///   string _name; 
  ///   public string Name 
  ///   { 
  ///     get { return _name; }  
  ///     set { _name = value; NotifyChanged("LastName"); /* Warning */ }
  ///   }
  /// }
  /// </code>
  /// Examples of generated notifications:
  /// <list>
  /// <item><c>NotifyChanged("Property")</c></item>
  /// <item><c>NotifyChanged(() => Property)</c></item>
  /// <item><c>NotifyChanged((VM x) => x.Property)</c></item>
  /// <item><c>SetProperty(ref myField, value, "Property")</c></item>
  /// </list>
  /// </example>
  [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  internal sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
    /// <summary>
    /// Without a parameter name, the first string parameter is taken as the property name.
    /// </summary>
    public NotifyPropertyChangedInvocatorAttribute()
    {
    }

    public NotifyPropertyChangedInvocatorAttribute(string parameterName)
    {
      ParameterName = parameterName;
    }

    /// <summary>
    /// The name of method parameter used to supply name of the property being changed.
    /// <list>
    /// <item><c>NotifyChanged("Property")</c></item>
    /// <item><c>NotifyChanged(this, "Property")</c></item>
    /// <item><c>NotifyChanged(() => Property)</c></item>
    /// <item><c>NotifyChanged((VM x) => x.Property)</c></item>
    /// <item><c>SetProperty(ref myField, value, "Property")</c></item>
    /// </list>
    /// </summary>
    public string ParameterName { get; private set; }
  }

  /// <summary>
  /// <para>Indicates that a public field or property or method is using by other assemblies that cannot be traced within current application.</para>
  /// <para>For example, an EXE application uses a library A. Library A has some libraries B and C as dependencies, but the </para>
  /// <para>application that uses library A does not reference/use B and C.</para>
  /// <para>An A library methods or fields marked with ImplicitUseAttribute will not be marked as unused symbols.</para>
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
  internal sealed class ImplicitUseAttribute : Attribute
  {
    /// <summary>
    /// With no arguments, both flag sets use their Default values.
    /// </summary>
    public ImplicitUseAttribute()
    {
      UseKindFlags = ImplicitUseKindFlags.Default;
      TargetFlags = ImplicitUseTargetFlags.Default;
    }

    public ImplicitUseAttribute(ImplicitUseKindFlags implicitUseKindFlags)
    {
      UseKindFlags = implicitUseKindFlags;
      TargetFlags = ImplicitUseTargetFlags.Default;
    }

    public ImplicitUseAttribute(ImplicitUseTargetFlags targetFlags)
    {
      UseKindFlags = ImplicitUseKindFlags.Default;
      TargetFlags = targetFlags;
    }

    public ImplicitUseKindFlags UseKindFlags { get; private set; }

    public ImplicitUseTargetFlags TargetFlags { get; private set; }
  }

  /// <summary>
  /// Should be used on attributes and causes ReSharper not to mark symbols marked with such attributes as unused (as well as by other usage inspections)
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  internal sealed class MeansImplicitUseAttribute : Attribute
  {
    public MeansImplicitUseAttribute()
    {
      UseKindFlags = ImplicitUseKindFlags.Default;
      TargetFlags = ImplicitUseTargetFlags.Default;
    }

    public MeansImplicitUseAttribute(ImplicitUseKindFlags implicitUseKindFlags)
    {
      UseKindFlags = implicitUseKindFlags;
      TargetFlags = ImplicitUseTargetFlags.Default;
    }

    public MeansImplicitUseAttribute(ImplicitUseTargetFlags targetFlags)
    {
      UseKindFlags = ImplicitUseKindFlags.Default;
      TargetFlags = targetFlags;
    }

    public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
    {
      UseKindFlags = useKindFlags;
      TargetFlags = targetFlags;
    }

    public ImplicitUseKindFlags UseKindFlags { get; private set; }

    public ImplicitUseTargetFlags TargetFlags { get; private set; }
  }

  /// <summary>
  /// Specify the details of implicitly used symbol when it is marked with <see cref="MeansImplicitUseAttribute"/> or <see cref="ImplicitUseAttribute"/>
  /// </summary>
  [Flags]
  public enum ImplicitUseKindFlags
  {
    /// <summary>
    /// Combines three flags, giving the value 7. C# allows Default to refer to members declared
    /// below it.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    
    /// <summary>Only entity marked with attribute considered used</summary>
    Access = 1,
    /// <summary>Indicates implicit assignment to a member</summary>
    Assign = 2,
    /// <summary>Indicates implicit instantiation of a type with fixed constructor signature (i.e. attribute constructor, viewmodel constructor)</summary>
    InstantiatedWithFixedConstructorSignature = 4,
    /// <summary>Indicates implicit instantiation of a type</summary>
    InstantiatedNoFixedConstructorSignature = 8,
  }

  /// <summary>
  /// Specify what is considered to be used implicitly when marked with <see cref="MeansImplicitUseAttribute"/> or <see cref="ImplicitUseAttribute"/>
  /// </summary>
  [Flags]
  public enum ImplicitUseTargetFlags
  {
    /// <summary>
    /// Resolves to Itself, which is 1, even though Itself is declared after it.
    /// </summary>
    Default = Itself,
    Itself = 1,
    /// <summary>Members of entity marked with attribute are considered used</summary>
    Members = 2,
    /// <summary> Entity marked with attribute and all its members considered used </summary>
    WithMembers = Itself | Members
  }

  /// <summary>
  /// Indicates that the marked method is assertion method, i.e. it halts control flow if one of the conditions is satisfied.
  /// To set the condition, mark one of the parameters with <see cref="AssertionConditionAttribute"/> attribute
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  internal sealed class AssertionMethodAttribute : Attribute
  {
    // Intentionally empty
  }

  /// <summary>
  /// Indicates the condition parameter of the assertion method. The method itself should be marked by <see cref="AssertionMethodAttribute"/> attribute.
  /// The mandatory argument of the attribute is the assertion type.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  internal sealed class AssertionConditionAttribute : Attribute
  {
    public AssertionConditionAttribute(AssertionConditionType conditionType)
    {
      ConditionType = conditionType;
    }

    public AssertionConditionType ConditionType { get; private set; }
  }

  /// <summary>
  /// Values are implicit, running from 0 to 3 in declaration order, so inserting a member would
  /// shift the later ones.
  /// </summary>
  public enum AssertionConditionType
  {
    IS_TRUE,
    IS_FALSE,
    IS_NULL,
    IS_NOT_NULL,
  }
}
