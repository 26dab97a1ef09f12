/*
 * Supplies FluentValidation with validators from a Unity container, resolving the requested type
 * only when it is registered and otherwise returning null.
 */
using FluentValidation;
using System;
using Unity;

namespace MelroVan.Validators
{
	public class ValidatorFactory : ValidatorFactoryBase
	{
		private readonly IUnityContainer _container;

		public ValidatorFactory(IUnityContainer container)
		{
			_container = container;
		}

		public override IValidator CreateInstance(Type validatorType)
		{
			return
				_container != null && _container.IsRegistered(validatorType)
					? _container.Resolve(validatorType) as IValidator
					: null;
		}
	}
}
