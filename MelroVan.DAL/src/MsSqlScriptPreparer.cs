/*
 * A SqlScriptPreparer that keeps all base quoting and literals and reports MsSql as its provider.
 */
using MelroVan.Interfaces;
using System.Data.Common;

namespace MelroVan.DAL
{
	public class MsSqlScriptPreparer : SqlScriptPreparer
	{
		public override string Provider { get { return "MsSql"; } }
	}
}
