// Placeholder until the stage art lands: declares the uniforms the stage sets (StageWorld) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform vec3 center;
uniform float radius;
uniform float bound_radius;
uniform mat3 body_basis;
uniform vec3 sun_dir;
uniform float sun_intensity;
uniform vec4 sun_color : source_color;
uniform float flow;
uniform float flow_next;
uniform float flow_blend;
uniform float px_per_radius;
uniform vec3 seed;
uniform vec4 col0 : source_color;
uniform vec4 col1 : source_color;
uniform vec4 col2 : source_color;
uniform vec4 col3 : source_color;
uniform float band_count;
uniform float turbulence;
uniform vec4 storm;

void fragment() {
	discard;
}
