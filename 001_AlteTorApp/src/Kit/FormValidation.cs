using System;
using System.Collections.Generic;

namespace AlteTor.App.Kit;

// Form errors and their focus are one operation. The caller's OK
// handler asks for the first invalid field only after every field has been
// evaluated, so a single attempt reports all problems and focus comes to rest
// on the first invalid one.
public sealed class FormValidation
{
    readonly List<(FieldValidation Field, Func<string> Value)> _fields = [];

    public void Add(FieldValidation field, Func<string> value)
    {
        ArgumentNullException.ThrowIfNull(field);
        ArgumentNullException.ThrowIfNull(value);
        _fields.Add((field, value));
    }

    // Every field validates, then the FIRST invalid one to the
    // caller, so a submit reports all problems at once.
    public FieldValidation FirstInvalid()
    {
        FieldValidation first = null;
        foreach (var (field, value) in _fields)
        {
            // Submit runs before the null test so every field is validated. Reversing the && would
            // skip fields after the first invalid one.
            if (!field.Submit(value()) && first == null)
            {
                first = field;
            }
        }
        // Null when every field is valid. "First" follows the order in which fields were added.
        return first;
    }
}
