// Placeholder until the probe's shader lands: declares the uniforms the precision probe sets (PrecisionProbe) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform float quad_distance;
instance uniform vec4 cell;
instance uniform vec4 pair;

void fragment() {
	discard;
}
