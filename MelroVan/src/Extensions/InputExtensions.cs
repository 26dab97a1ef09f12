/*
 * Renders an MVC form control for one model property, picking a text box, text area, check box,
 * single or multiple select list, or a row of radio buttons from an InputControlType. Model
 * metadata comes from a ModelExpressionProvider resolved from the current request's services. The
 * select-list paths compare option values and the current model value after passing both through
 * the static ProtectorService. They then store the matching option values in ModelState so the
 * built-in list helpers mark those options selected. ProtectorService must be assigned before a
 * select list is rendered with a non-empty current value.
 */
using MelroVan.DAL.Services;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using MelroVan.BL;
using MelroVan.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Encodings.Web;

namespace MelroVan.Extensions {
		public static class InputExtensions {
				/// <summary>
				/// Static, so one instance is shared by every call on every request; select-list
				/// rendering uses it to unprotect values before comparing them.
				/// </summary>
				public static IProtectorService ProtectorService { get; set; }

				public static IHtmlContent InputControlFor<TModel, TProperty>(
						   this IHtmlHelper<TModel> htmlHelper,
						   Expression<Func<TModel, TProperty>> expression, InputControlType type, bool isOptional, object htmlAttributes, IEnumerable<TextValuePair<object>> possibleValues = null) {
						// Lookup and CheckBoxList both render as a multi-select list box, and any
						// type not listed falls back to a plain text box.
						switch(type) {
								case InputControlType.String:
								case InputControlType.Number:
								case InputControlType.DatePicker:
								case InputControlType.DateTimePicker:
										return htmlHelper.TextBoxFor(expression, "", htmlAttributes);
								case InputControlType.TextArea:
										// Three rows by eighty columns.
										return htmlHelper.TextAreaFor(expression, 3, 80, htmlAttributes);
								case InputControlType.CheckBox:
										return CreateCheckBox(htmlHelper, expression, htmlAttributes);
								case InputControlType.DropDown:
										return CreateDropDownList(htmlHelper, expression, htmlAttributes, possibleValues);
								case InputControlType.Lookup:
								case InputControlType.CheckBoxList:
										return CreateDropDownList(htmlHelper, expression, htmlAttributes, possibleValues, true);
								case InputControlType.RadioButton:
										return CreateRadioButtons(htmlHelper, expression, possibleValues, htmlAttributes, isOptional);
								default:
										return htmlHelper.TextBoxFor(expression, "", htmlAttributes);
						}
				}


				private static IHtmlContent CreateCheckBox<TModel, TProperty>(IHtmlHelper<TModel> htmlHelper, Expression<Func<TModel, TProperty>> expression,
						object htmlAttributes) {
						var modelExplorer = ExpressionProvider(htmlHelper).CreateModelExpression(htmlHelper.ViewData, expression).ModelExplorer;

						bool isChecked = false;
						// The value is parsed from its string form, so a bool true or the string
						// "True" checks the box, while null or a value such as "yes" leaves it
						// unchecked.
						if(modelExplorer.Model != null && Boolean.TryParse(modelExplorer.Model.ToString(), out bool checkedValue)) isChecked = checkedValue;

						// Built by field name with an explicit checked state rather than from the
						// expression, so the parsed value above decides the initial state.
						return htmlHelper.CheckBox(ExpressionProvider(htmlHelper).GetExpressionText(expression),
								isChecked, htmlAttributes);
				}

				private static IHtmlContent CreateDropDownList<TModel, TProperty>(IHtmlHelper<TModel> htmlHelper,
					Expression<Func<TModel, TProperty>> expression, object htmlAttributes, IEnumerable<TextValuePair<object>> possibleValues, bool isMultiple = false) {
						// Stays null when possibleValues is null, so no markup is produced.
						IHtmlContent result = null;

						if(possibleValues != null) {
								string expressionText = ExpressionProvider(htmlHelper).GetExpressionText(expression);
								string htmlFieldName = htmlHelper.ViewContext.ViewData.TemplateInfo.GetFullHtmlFieldName(expressionText);
								var modelExplorer = ExpressionProvider(htmlHelper).CreateModelExpression(htmlHelper.ViewData, expression).ModelExplorer;

								if(isMultiple) {
										// Options whose value is null or an empty string are left
										// out of the list.
										var selectList = possibleValues.Where(x => x.Value != null && x.Value.ToString() != "").ToMultiSelectList(x => x.Value, x => x.Text);
										// Only a string[] model yields a selection; any other
										// model type is treated as having nothing selected.
										var curValue = modelExplorer.Model as string[] ?? new string[0];
										curValue = curValue.Select(x => string.IsNullOrEmpty(x) ? x : ProtectorService.UnprotectParameter(x)).ToArray();
										// Only the first element is used, split on commas: if it
										// unprotects to "3,7", an option whose value unprotects to
										// "7" is selected.
										var protectedCurValue = curValue.Any() ? curValue[0].Split(',') : new string[0];
										var selectedValue = new List<string>();
										foreach(var item in possibleValues.Where(x => x.Value != null && x.Value.ToString() != "")) {
												if(protectedCurValue.Contains(ProtectorService.UnprotectParameter(item.Value.ToString()))) {
														selectedValue.Add(item.Value.ToString());
												}
										}

										StringValues s = new StringValues(selectedValue.ToArray());
										// The option values are stored as they appear in the list,
										// under the full field name. ListBoxFor reads ModelState
										// before the model, so these values decide which options
										// are selected.
										htmlHelper.ViewData.ModelState.SetModelValue(htmlFieldName, new ValueProviderResult(s, CultureInfo.CurrentCulture));
										// Keys the caller already supplied win over this multiple
										// attribute.
										var attrs = MergeHtmlAttributes(htmlAttributes, new { multiple = "multiple" });
										result = htmlHelper.ListBoxFor(expression, selectList, attrs);
								}
								else {
										var selectList = possibleValues.Where(x => x.Value != null && x.Value.ToString() != "").ToSelectList(x => x.Value, x => x.Text);
										string curValue = modelExplorer.Model as string ?? "";
										if(!string.IsNullOrEmpty(curValue)) {
												foreach(var item in possibleValues.Where(x => x.Value != null && x.Value.ToString() != "")) {
														// Both sides are compared in unprotected form; the
														// first matching option value goes into ModelState
														// and the loop stops.
														if((ProtectorService.UnprotectParameter(item.Value.ToString()) == ProtectorService.UnprotectParameter(curValue))) {
																htmlHelper.ViewData.ModelState.SetModelValue(htmlFieldName, new ValueProviderResult(item.Value.ToString(), CultureInfo.CurrentCulture));
																break;
														}
												}
										}

										// The empty option label adds a blank first entry, so
										// nothing is chosen when no match was stored.
										result = htmlHelper.DropDownList(expressionText, selectList, "", htmlAttributes);
								}
						}

						return result;
				}

				private static HtmlString CreateRadioButtons<TModel, TProperty>(IHtmlHelper<TModel> htmlHelper,
						Expression<Func<TModel, TProperty>> expression, IEnumerable<TextValuePair<object>> possibleValues, object htmlAttributes, bool isOptional) {
						HtmlString result = HtmlString.Empty;
						int i = 1;
						foreach(TextValuePair<object> item in possibleValues) {
								// A fresh id per button ties each label's for attribute to the
								// radio button it wraps, even when several controls are bound to
								// the same property.
								string uniqueId = Guid.NewGuid().ToString();

								IDictionary<string, object> attrs = MergeHtmlAttributes(htmlAttributes, new { id = uniqueId });
								var writer = new StringWriter();
								// The radio button is rendered to a string so it can be nested
								// inside the label as raw HTML, followed by the item text, which
								// is encoded.
								htmlHelper.RadioButtonFor(expression, item.Value, attrs).WriteTo(writer, HtmlEncoder.Default);
								string radioButtonHtml = writer.ToString();

								var label = new TagBuilder("label");
								label.Attributes.Add("for", uniqueId);
								label.AddCssClass("radio-inline");
								label.InnerHtml.AppendHtml(radioButtonHtml);
								label.InnerHtml.AppendLine();
								label.InnerHtml.Append(item.Text);

								writer = new StringWriter();
								label.WriteTo(writer, HtmlEncoder.Default);
								string outEl = writer.ToString();
								// Appends this label's markup to the markup built so far, so the
								// result is all buttons in list order.
								result = new HtmlString(result + outEl);
								i++;
						}

						return result;
				}

				private static ModelExpressionProvider ExpressionProvider(IHtmlHelper htmlHelper) {
						// Resolved from the request's service container on each call.
						return htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<ModelExpressionProvider>();
				}

				private static IDictionary<string, object> MergeHtmlAttributes(object attributes1, object attributes2) {
						if(attributes1 == null && attributes2 != null) return ObjectToDictionary(attributes2);
						if(attributes1 != null && attributes2 == null) return ObjectToDictionary(attributes1);

						IDictionary<string, object> mergedAttributes = ObjectToDictionary(attributes1);

						// Keys from the first object win, and the second only adds keys that are
						// missing: {class="a"} merged with {class="b", id="x"} gives class="a",
						// id="x".
						IEnumerable<KeyValuePair<string, object>> requiredAttributes = ObjectToDictionary(attributes2).Where(kvp => !mergedAttributes.ContainsKey(kvp.Key));

						foreach(KeyValuePair<string, object> attribute in requiredAttributes) {
								mergedAttributes.Add(attribute);
						}
						return mergedAttributes;
				}

				private static IDictionary<string, object> ObjectToDictionary(object obj) {
						PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(obj);

						// Underscores in property names become hyphens, so an anonymous property
						// data_id becomes the attribute data-id.
						Dictionary<string, object> dictionary = properties.Cast<PropertyDescriptor>()
								.ToDictionary(property => property.Name.Replace("_", "-"),
										property => property.GetValue(obj));

						return dictionary;
				}
		}
}
