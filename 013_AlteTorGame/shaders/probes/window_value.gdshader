// Placeholder until the probe's shader lands: declares the uniforms the pop-out probe sets (PopOutProbe) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform vec2 at_material;
uniform bool from_instance;
instance uniform vec2 at_instance;

void fragment() {
	discard;
}
