using System.Collections.Generic;

namespace Briraria.Delo.DB {
	/// <summary>
	/// Immutable description of one command: text, type, parameters, result names and sort
	/// expressions; only NeedImpersonation, InDic and CmdID can change after construction.
	/// </summary>
	internal class CmdDesc {
		public readonly string CmdText;
		public readonly CmdType CmdType;
		public readonly ParamDescCollection ParamDescList;
		public readonly ResultNameCollection ResultNameList;
		public readonly SortExprCollection SortExprList;
		/// <summary> Для выполнения требуется явная имперсонализация из-за прав доступа.
		/// Выполнение с явной имперсонализацией более затратно.
		/// Под именем текущего сайта должен иметься доступ.</summary>
		public bool NeedImpersonation;
		public readonly CmdDescSpecialParms SpecialParms;

		// Флаг говорит что она создана именно через словарь,
		// поэтому выбирать текст команды из него нет нужды, можно обрабатывать только параметры.
		internal bool InDic;
		/// <summary>
		/// Set together with InDic only when the description is built from a dictionary entry; ad
		/// hoc commands leave it null.
		/// </summary>
		internal string CmdID;

		public CmdDesc(string cmdText, CmdType cmdType, ICollection<ParamDesc> paramDescList, ICollection<string> resultNameList, ICollection<string> sortExprList, bool needImpersonation, IDictionary<string, object> specialParams) {
			this.CmdText = cmdText;
			this.CmdType = cmdType;
			this.ParamDescList = new ParamDescCollection(paramDescList);
			this.ResultNameList = new ResultNameCollection(resultNameList);
			this.SortExprList = new SortExprCollection(sortExprList);
			// A null specialParams becomes an empty dictionary, so SpecialParms is never null.
			this.SpecialParms =
			  new CmdDescSpecialParms(specialParams ?? new Dictionary<string, object>())
			  ;
			this.NeedImpersonation = needImpersonation;
		}

		/// <summary>
		/// Shortcut for ad hoc commands: no result names, no sort expressions, no impersonation, no
		/// special parameters.
		/// </summary>
		public CmdDesc(string cmdText, CmdType cmdType, params ParamDesc[] paramDescList)
		  : this(cmdText, cmdType, paramDescList, null, null, false, null)
		{
		}

		public override string ToString()
		{
			return string.Format("Описание команды: {{тип {{{0}}}, параметры {{{1}}}, результаты {{{2}}}, сортировки {{{3}}}, текст {{{4}}}}}",
			  this.CmdType,
			  this.ParamDescList,
			  this.ResultNameList,
			  this.SortExprList,
			  this.CmdText);
		}
	}
}
