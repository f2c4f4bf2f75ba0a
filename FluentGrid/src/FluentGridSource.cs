using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FluentGrid.Core;

namespace FluentGrid
{
    /// <summary>
    /// Describes the rows, formatting, validation, summaries, ordering and hierarchy of a grid.
    /// Builder methods return this so calls can be chained.
    /// </summary>
    public class FluentGridSource : PropertyChangedBase
    {
        public FluentGridSource(Type rowType)
        {
            RowType = rowType;
            ValidateAfterBuild = false;
            HeaderHeight = 150;
            CompileHeaders = true;
            Summaries = new Dictionary<int, IDictionary<DynamicHeaderCollection, Func<IDictionary<DynamicHeader, IEnumerable>, object>>>();
            Formatters = new Dictionary<DynamicHeader, Func<object, object, object>>();
            Validators = new Dictionary<int, IDictionary<DynamicHeaderCollection, Func<object, string>>>();
            CellValidators = new Dictionary<DynamicHeader, Func<object, object, string>>();
            ValidationErrors = new List<string>();
            Triggers = new Dictionary<int, IDictionary<DynamicHeaderCollection, DynamicHeaderCollection>>();
            // Items starts as an empty List of RowType, built by reflection so it holds only rows
            // of that type.
            Items = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(rowType));
        }
        public FluentGridSource(Type rowType, IList source) : this(rowType)
        {
            // The source must be generic with exactly rowType as its first type argument. For
            // example, List<Order> is accepted for typeof(Order), but a list of a derived type or
            // a non-generic list throws. A null source fails on GetType().
            if (!source.GetType().IsGenericType || source.GetType().GetGenericArguments()[0] != rowType) throw new ArgumentException("Invalid source type", "source");
            Items = source;
        }

        public Type RowType { get; private set; }
        public int HeaderHeight { get; set; }
        public bool ValidateAfterBuild { get; set; }
        /// <summary>
        /// Whether group captions are written above the column captions.
        /// </summary>
        public bool CompileHeaders { get; set; }

        private bool _isValid;
        /// <summary>
        /// Every read first raises OnValidate, so the returned flag is whatever the handlers last
        /// set.
        /// </summary>
        public bool IsValid 
        { 
        	get 
        	{
	        	if(OnValidate != null) OnValidate();
	
	   			return _isValid;
        	}        	
        	internal set
        	{
        		_isValid = value;
        	}
        }
        
        private IEnumerable<string> _validationErrors;
        public IEnumerable<string> ValidationErrors 
		{
			// Every read raises OnValidate before the list is returned.
			get
			{
				if(OnValidate != null) OnValidate();
				
				return _validationErrors;
			}
			set
			{
				_validationErrors = value;
			}
		}

        public IList Items 
        { 
        	get;
        	protected internal set;
        }
        public DynamicHeader OrderedBy { get; set; }
        public string HierarchyBy { get; set; }
        public string HierarchyTarget { get; set; }
        public string VisualizeHieararchyBy { get; set; }

        public IDictionary<int, IDictionary<DynamicHeaderCollection, Func<IDictionary<DynamicHeader, IEnumerable>, object>>> Summaries { get; set; }
        public IDictionary<int, IDictionary<DynamicHeaderCollection, Func<object, string>>> Validators { get; set; }
        public IDictionary<DynamicHeader, Func<object, object, string>> CellValidators { get; set; }
        internal IDictionary<int, IDictionary<DynamicHeaderCollection, DynamicHeaderCollection>> Triggers { get; set; }
        public IDictionary<DynamicHeader, Func<object, object, object>> Formatters { get; set; }
        internal event Action OnValidate;

        /// <summary>
        /// Replaces the error list without raising OnValidate.
        /// </summary>
        internal void UpdateErrorsList(IEnumerable<string> templist)
        {
            _validationErrors = templist;
        }

        /// <summary>
        /// Builds a source over other items. The dictionaries are shared by reference with the
        /// original, so adding a formatter, validator, summary or trigger to either one affects
        /// both. OnValidate handlers are not carried over.
        /// </summary>
        public static FluentGridSource CreateFrom(FluentGridSource source, IList items)
        {
            return new FluentGridSource(source.RowType, items)
            {
                Formatters = source.Formatters,
                Summaries = source.Summaries,
                HeaderHeight = source.HeaderHeight,
                HierarchyBy = source.HierarchyBy,
                VisualizeHieararchyBy = source.VisualizeHieararchyBy,
                Validators = source.Validators,
                CellValidators = source.CellValidators,
                Triggers = source.Triggers,
                HierarchyTarget = source.HierarchyTarget,
                OrderedBy = source.OrderedBy,
                ValidateAfterBuild = source.ValidateAfterBuild
            };
        }

        /// <summary>
        /// Добавляет преобразователь значения ячейки в таблице по ключу
        /// </summary>
        /// <param name="key">Ключ пересечения - заголовок</param>
        /// <param name="func">Преобразователь </param>
        public FluentGridSource AddFormatter(DynamicHeader key, Func<object, object, object> func)
        {
            // Dictionary.Add throws on a duplicate header, so each header can have only one
            // formatter.
            Formatters.Add(key, func);
            return this;
        }

        /// <summary>
        /// Добавляет валидатор строки во внутренней модели по ключу первого уровня категоризации
        /// </summary>
        /// <param name="key">Ключ категоризации - заголовок первого уровня</param>
        /// <param name="func">Валидатор - получает текущую строку, возвращает сообщение об ошибке или пустую строку</param>
        public FluentGridSource AddValidator(DynamicHeaderCollection key, Func<object, string> func)
        {
            // Level 0 is the first categorization level.
            return AddValidator(0, key, func);
        }

        /// <summary>
        /// Добавляет валидатор строки во внутренней модели по ключу нужного уровня категоризации
        /// </summary>
        /// <param name="level">Уровень категоризации. Нумеруется с нуля</param>
        /// <param name="key">Ключ категоризации по заголовку нужного уровня (см. KeyBuilder)</param>
        /// <param name="func">Валидатор - получает текущую строку, возвращает сообщение об ошибке или пустую строку</param>
        public FluentGridSource AddValidator(int level, DynamicHeaderCollection key, Func<object, string> func)
        {
            if (level < 0) throw new ArgumentOutOfRangeException("level", "Значение не может быть меньше нуля");
            // The dictionary for a level is created on first use. A second validator for the same
            // key at the same level throws.
            if (!Validators.ContainsKey(level)) Validators.Add(level, new Dictionary<DynamicHeaderCollection, Func<object, string>>());
            Validators[level].Add(key, func);
            return this;
        }
        /// <summary>
        /// Добавляет валидатор ячейки, вызывается контроллером при изменении значения пользователем
        /// </summary>
        /// <param name="header">Заголовок</param>
        /// <param name="func">
        /// Функция валидации, которая получает текущую строку, исходное значение, и возвращает сообщение об ошибке или пустую строку.
        /// </param>
        public FluentGridSource AddCellValidator(DynamicHeader header, Func<object, object, string> func)
        {
            // Only one cell validator is allowed per header; a duplicate throws.
            CellValidators.Add(header, func);
            return this;
        }

        /// <summary>
        /// Добавляет расчет агрегированного значения для заданной категории первого уровня
        /// </summary>
        /// <param name="key">Ключ - заголовок категории</param>
        /// <param name="func">Функция расчета</param>
        public FluentGridSource AddSummary(DynamicHeaderCollection key, Func<IDictionary<DynamicHeader, IEnumerable>, object> func)
        {
            return AddSummary(0, key, func);
        }
        /// <summary>
        /// Добавляет расчет агрегированного значения для заданной категории выбранного уровня
        /// </summary>
        /// <param name="level">Уровень категории, нумерация с 0</param>
        /// <param name="key">Ключ - заголовок категории соответствующего уровня</param>
        /// <param name="func">Функция расчета</param>
        public FluentGridSource AddSummary(int level, DynamicHeaderCollection key, Func<IDictionary<DynamicHeader, IEnumerable>, object> func)
        {
            if (level < 0) throw new ArgumentOutOfRangeException("level", "Значение не может быть меньше нуля");
            // Created on first use. A duplicate key at the same level throws.
            if (!Summaries.ContainsKey(level)) Summaries.Add(level, new Dictionary<DynamicHeaderCollection, Func<IDictionary<DynamicHeader, IEnumerable>, object>>());
            Summaries[level].Add(key, func);
            return this;
        }
        public FluentGridSource AddSummary(int level, DynamicHeaderCollection key, Func<IDictionary<DynamicHeader, IEnumerable>, object> func, IList<DynamicHeader> triggers)
        {
            // The trigger collection for this level and key is created on first use. Triggers are
            // stored before the summary is added, so they remain if that call throws.
            if (!Triggers.ContainsKey(level)) Triggers.Add(level, new Dictionary<DynamicHeaderCollection, DynamicHeaderCollection>());
            if (!Triggers[level].ContainsKey(key)) Triggers[level].Add(key, new DynamicHeaderCollection());
            foreach (var itm in triggers.Except(Triggers[level][key]).ToList()) Triggers[level][key].Add(itm);
            return AddSummary(level, key, func);
        }
        /// <summary>
        /// Устанавливает свойство с указанным именем как список подчиненных элементов текущего
        /// </summary>
        /// <param name="hiararchyBy">Свойство объекта, содержащее дочернюю коллекцию</param>
        /// <param name="hierarchyTarget">Имя объекта, которое является элементом списка основной модели</param>
        /// <param name="visualizeHieararchyBy">Свойство объекта, которое должно быть показано в дереве</param>
        public FluentGridSource SetHieararchy(string hiararchyBy, string hierarchyTarget, string visualizeHieararchyBy)
        {
            // The property names are stored as given and are not checked here.
            HierarchyBy = hiararchyBy;
            HierarchyTarget = hierarchyTarget;
            VisualizeHieararchyBy = visualizeHieararchyBy;
            return this;
        }

        public FluentGridSource SetOrder(DynamicHeader header)
        {
            OrderedBy = header; return this;
        }

        public FluentGridSource SetOptions(bool validateAfterBuild, int height)
        {
        	ValidateAfterBuild = validateAfterBuild;
        	// Replaces the default header height of 150.
        	HeaderHeight = height;
        	return this;
        }
    }
}
