// Placeholder until the stage art lands: declares the per-orbit instance uniforms the stage sets (StageWorld) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

instance uniform vec3 focus;
instance uniform vec3 axis_a;
instance uniform vec3 axis_b;
instance uniform float orbit_radius;
instance uniform float phase;
instance uniform vec4 tint : source_color;
instance uniform float px_scale;

void fragment() {
	discard;
}
