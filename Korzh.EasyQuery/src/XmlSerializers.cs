using System;
using System.Collections.Generic;
using System.Xml;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// A serializer of one kind of model part to and from the model's XML.
    /// </summary>
    public interface IXmlSerializer
    {
        int FormatVersion { get; set; }

        void LoadFromReader(object value, XmlReader reader);

        void SaveToWriter(object value, XmlWriter writer);
    }

    /// <summary>
    /// The parts' serializers by the part's type; a type without its own serializer gets the one of
    /// its nearest base type.
    /// </summary>
    public class XmlSerializerFactory
    {
        private readonly Dictionary<Type, Func<XmlSerializerFactory, IXmlSerializer>> _creators
            = new Dictionary<Type, Func<XmlSerializerFactory, IXmlSerializer>>();

        public XmlSerializerFactory Register<TObj, TSerializer>() where TSerializer : IXmlSerializer
        {
            _creators[typeof(TObj)] = factory => (IXmlSerializer)Activator.CreateInstance(typeof(TSerializer), factory);
            return this;
        }

        /// <summary>
        /// Returns a new serializer for the type, or null if none is registered for it or a base type.
        /// </summary>
        public IXmlSerializer Resolve(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                Func<XmlSerializerFactory, IXmlSerializer> creator;
                if (_creators.TryGetValue(t, out creator))
                    return creator(this);
            }
            return null;
        }
    }

    public abstract class XmlSerializer<T> : IXmlSerializer
    {
        protected XmlSerializer(XmlSerializerFactory factory)
        {
            Factory = factory;
        }

        public XmlSerializerFactory Factory { get; private set; }

        public int FormatVersion { get; set; }

        public virtual void LoadFromReader(T value, XmlReader reader)
        {
        }

        public virtual void SaveToWriter(T value, XmlWriter writer)
        {
        }

        void IXmlSerializer.LoadFromReader(object value, XmlReader reader)
        {
            LoadFromReader((T)value, reader);
        }

        void IXmlSerializer.SaveToWriter(object value, XmlWriter writer)
        {
            SaveToWriter((T)value, writer);
        }
    }

    /// <summary>
    /// Extra attributes and nodes of a model part that reads and writes its own element: the part
    /// calls these after its own attributes and nodes.
    /// </summary>
    public interface IXmlPartSerializer
    {
        void LoadPartAttribute(object value, string name, string content);

        void LoadPartNodes(object value, XmlReader reader);

        void SavePartAttributes(object value, XmlWriter writer);
    }

    public abstract class XmlPartSerializer<T> : XmlSerializer<T>, IXmlPartSerializer
    {
        protected XmlPartSerializer(XmlSerializerFactory factory) : base(factory)
        {
        }

        protected virtual void LoadAttribute(T value, string propName, string propValue)
        {
        }

        protected virtual void LoadNodes(T value, XmlReader reader)
        {
        }

        protected virtual void SaveAttributes(T value, XmlWriter writer)
        {
        }

        void IXmlPartSerializer.LoadPartAttribute(object value, string name, string content)
        {
            LoadAttribute((T)value, name, content);
        }

        void IXmlPartSerializer.LoadPartNodes(object value, XmlReader reader)
        {
            LoadNodes((T)value, reader);
        }

        void IXmlPartSerializer.SavePartAttributes(object value, XmlWriter writer)
        {
            SaveAttributes((T)value, writer);
        }
    }

    public class EntityAttrXmlSerializer<T> : XmlPartSerializer<T> where T : EntityAttr
    {
        public EntityAttrXmlSerializer(XmlSerializerFactory factory) : base(factory)
        {
        }
    }

    public class OperatorXmlSerializer<T> : XmlPartSerializer<T> where T : Operator
    {
        public OperatorXmlSerializer(XmlSerializerFactory factory) : base(factory)
        {
        }
    }

    public class QueryParamListXmlSerializer : XmlSerializer<QueryParamList>
    {
        public QueryParamListXmlSerializer(XmlSerializerFactory factory) : base(factory)
        {
        }

        public override void LoadFromReader(QueryParamList value, XmlReader reader)
        {
            value.LoadFromXmlReader(reader);
        }

        public override void SaveToWriter(QueryParamList value, XmlWriter writer)
        {
            value.SaveToXmlWriter(writer);
        }
    }

    /// <summary>
    /// The model's XML beyond the core parts: a model type with more parts (tables, links...)
    /// adds them in its own serializer and registers its parts' serializers in the factory.
    /// </summary>
    public class DataModelXmlSerializer
    {
        public DataModelXmlSerializer()
        {
            Factory = new XmlSerializerFactory();
            Factory.Register<QueryParamList, QueryParamListXmlSerializer>();
        }

        public XmlSerializerFactory Factory { get; private set; }

        internal void LoadModelAttribute(DataModel model, XmlReader reader) => LoadOneModelAtrributeFromReader(model, reader);

        internal void LoadModelNode(DataModel model, XmlReader reader, ModelReadWriteOptions options) => LoadNode(model, reader, options);

        internal void SaveModelAttributes(DataModel model, XmlWriter writer, ModelReadWriteOptions options) => SaveAttributes(model, writer, options);

        internal void SaveModelNodes(DataModel model, XmlWriter writer, ModelReadWriteOptions options) => SaveNodes(model, writer, options);

        internal IXmlPartSerializer ResolvePart(object value)
        {
            return Factory.Resolve(value.GetType()) as IXmlPartSerializer;
        }

        protected virtual void LoadOneModelAtrributeFromReader(DataModel model, XmlReader reader)
        {
        }

        protected virtual void LoadNode(DataModel model, XmlReader reader, ModelReadWriteOptions options)
        {
        }

        protected virtual void SaveAttributes(DataModel model, XmlWriter writer, ModelReadWriteOptions options)
        {
        }

        protected virtual void SaveNodes(DataModel model, XmlWriter writer, ModelReadWriteOptions options)
        {
        }
    }
}
