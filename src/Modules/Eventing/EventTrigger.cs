/*
 * Generates at runtime a class whose Invoke method calls each handler of a held sequence in turn,
 * then hands that method back as a delegate of the same type. EventTrigger.New gets the generated
 * type from a DynamicTypeCache built on GenerateTrigger, creates an instance over the given
 * handler list and binds its Invoke. The sequence is stored rather than copied, so each invocation
 * sees the handlers present at that moment. Handler results are discarded.
 */
using System.Reflection;
using System.Reflection.Emit;
using Veltedor.Modules.Utilities;
using Veltedor.Modules.Utilities.EmitExtensions;

namespace Veltedor.Modules.Eventing;

internal static class EventTriggerCompiler
{
#region Fields

	private static readonly DynamicTypeCache TriggerTypes = new(GenerateTrigger);

#endregion

#region Methods

	private static Type GenerateTrigger(ModuleBuilder module, Type delegateType)
	{
		// The type name includes the delegate type, so each delegate type gets its own name within
		// the module.
		var instanceBuilder = module.DefineType($"Trigger_{delegateType}", TypeAttributes.Public);
		var fieldEvent = EmitConstructor(instanceBuilder, typeof(IEnumerable<>).MakeGenericType(delegateType));

		// The generated method copies the delegate's Invoke signature, so it can later be bound as
		// that delegate type.
		var delegateInvoker = delegateType.GetMethod(nameof(Action.Invoke))!;
		var arguments = delegateInvoker.GetParameters().Select(parameter => parameter.ParameterType).ToArray();

		var invokerBuilder = instanceBuilder.DefineMethod(nameof(IWeakEvent<Action>.Invoke), MethodAttributes.Public,
			CallingConventions.Standard, delegateInvoker.ReturnType, arguments);
		var code = invokerBuilder.GetILGenerator();

		// EmitForEach takes the enumerator itself, so the loader only leaves the handler sequence.
		code.EmitForEach(delegateType,
			emitEnumerable: _ =>
			{
				code.LoadArgument0();
				code.LoadField(fieldEvent);
			},
			emitIteration: _ =>
			{
				// Argument 0 is the trigger instance, so the caller's arguments start at index 1,
				// and every handler receives the same values.
				for (var i = 0; i < arguments.Length; i++) code.LoadArgument(i + 1);

				code.Call(delegateInvoker);
				// Popping each handler's result keeps the evaluation stack balanced from one loop
				// iteration to the next.
				if (delegateInvoker.ReturnType != typeof(void)) code.Emit(OpCodes.Pop);
			});

		// The handlers' results were dropped, so a delegate with a result returns its type's default.
		if (delegateInvoker.ReturnType != typeof(void)) code.LoadLocal(code.DeclareLocal(delegateInvoker.ReturnType));
		code.MethodReturn();

		return instanceBuilder.CreateType()!;
	}

	private static FieldBuilder EmitConstructor(TypeBuilder typeBuilder, Type eventType)
	{
		// Holds the handler sequence passed to the constructor; Invoke reads it on every call.
		var fieldEvent = typeBuilder.DefineField("_event", eventType, FieldAttributes.Private | FieldAttributes.InitOnly);

		var constructorBuilder = typeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard,
			[eventType]);
		var codeGenerator = constructorBuilder.GetILGenerator();

		codeGenerator.LoadArgument0();
		codeGenerator.LoadArgument1();
		codeGenerator.StoreField(fieldEvent);

		codeGenerator.MethodReturn();

		return fieldEvent;
	}

	public static Type GetTriggerType(Type delegateType)
	{
		return TriggerTypes.GetDynamicType(delegateType);
	}

#endregion
}

public static class EventTrigger<TDelegate>
	where TDelegate : Delegate
{
#region Methods

	public static TDelegate New(IEnumerable<TDelegate> list)
	{
		var type = EventTriggerCompiler.GetTriggerType(typeof(TDelegate));
		// The list is passed to the generated constructor, which takes a sequence of the delegate
		// type.
		var instance = Activator.CreateInstance(type, list)!;

		// Allocate the instance of the trigger before this because it should not exist if the activator is failing
		return type.GetMethod(nameof(IWeakEvent<TDelegate>.Invoke))!.CreateDelegate<TDelegate>(instance);
	}

#endregion
}
